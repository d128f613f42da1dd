use crate::wire::{Fault, Reader, Res, Writer};

pub fn call(op: u32, _r: &mut Reader, _w: &mut Writer) -> Res<()> {
    Err(Fault::unknown(op))
}
