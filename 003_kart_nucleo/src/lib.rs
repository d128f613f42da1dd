//! kart_nucleo: o núcleo nativo do VelroTec, chamado pela ponte `Nucleo.Call` do Core.
//!
//! Uma única entrada, `kt_call(op, corpo)`: o número da op (o enum `Op` do C#) escolhe o módulo;
//! a resposta é o byte de estado 0 seguido do resultado, ou um estado não zero seguido de domínio,
//! código e mensagem. Uma op que o núcleo não conhece, um corpo malformado ou um pânico viram erro
//! do domínio Bridge (99), nunca uma queda do processo.

pub mod codec;
pub mod geo;
pub mod wire;

mod alfano;
mod analysis;
mod banco;
mod conta;
mod maps;
mod math;
mod sha256;
mod stcp;
mod xrk;
mod zlib;

use std::panic::{catch_unwind, AssertUnwindSafe};
use wire::{Fault, Reader, Res, Writer};

/// Versão da ponte; tem de casar com `Nucleo.BridgeVersion`.
pub const BRIDGE_VERSION: u32 = 1;

/// O buffer devolvido por valor: o `Vec<u8>` desmontado, campo a campo como o `KtBytes` do C#.
#[repr(C)]
pub struct KtBytes {
    pub ptr: *mut u8,
    pub len: usize,
    pub cap: usize,
}

fn route(op: u32, r: &mut Reader, w: &mut Writer) -> Res<()> {
    match op {
        1..=3 => zlib::call(op, r, w),
        10..=12 => xrk::call(op, r, w),
        20..=46 | 61 | 62 | 65..=67 => analysis::call(op, r, w),
        50..=60 => math::call(op, r, w),
        70..=77 => maps::call(op, r, w),
        80..=90 => alfano::call(op, r, w),
        100..=110 => stcp::call(op, r, w),
        135 => sha256::call(op, r, w),
        120..=134 => banco::call(op, r, w),
        136..=151 => conta::call(op, r, w),
        _ => Err(Fault::unknown(op)),
    }
}

/// Executa uma op sobre o corpo e devolve a resposta já com o byte de estado.
pub fn dispatch(op: u32, body: &[u8]) -> Vec<u8> {
    let outcome = catch_unwind(AssertUnwindSafe(|| {
        let mut r = Reader::new(body);
        let mut w = Writer::new();
        w.u8(0);
        route(op, &mut r, &mut w).map(|_| w.b)
    }));
    let fault = match outcome {
        Ok(Ok(b)) => return b,
        Ok(Err(f)) => f,
        Err(p) => {
            let why = p
                .downcast_ref::<&str>()
                .map(|s| s.to_string())
                .or_else(|| p.downcast_ref::<String>().cloned())
                .unwrap_or_default();
            Fault::new(wire::BRIDGE, 3, format!("op {} falhou: {}", op, why))
        }
    };
    let mut w = Writer::new();
    w.u8(1);
    w.u32(fault.domain);
    w.u32(fault.code);
    w.str(&fault.message);
    w.b
}

/// # Safety
/// `input` aponta para `len` bytes legíveis (ou `len` é 0).
#[no_mangle]
pub unsafe extern "C" fn kt_call(op: u32, input: *const u8, len: usize) -> KtBytes {
    let body: &[u8] = if len == 0 || input.is_null() { &[] } else { std::slice::from_raw_parts(input, len) };
    let mut out = std::mem::ManuallyDrop::new(dispatch(op, body));
    KtBytes { ptr: out.as_mut_ptr(), len: out.len(), cap: out.capacity() }
}

/// # Safety
/// `b` é um buffer devolvido por `kt_call`, liberado uma única vez.
#[no_mangle]
pub unsafe extern "C" fn kt_free(b: KtBytes) {
    if !b.ptr.is_null() {
        drop(Vec::from_raw_parts(b.ptr, b.len, b.cap));
    }
}

#[no_mangle]
pub extern "C" fn kt_bridge_version() -> u32 {
    BRIDGE_VERSION
}
