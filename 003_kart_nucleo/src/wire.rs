//! Leitor e escritor do fio da ponte: o espelho de `WireReader`/`WireWriter` do C#.
//! Tudo little-endian; `Str`/`Data` levam a contagem em bytes (u32) à frente; `Int` viaja como i64.

use std::fmt;

/// Erro de uma op: domínio, código e mensagem (os domínios de `NucleoException`).
#[derive(Debug, Clone)]
pub struct Fault {
    pub domain: u32,
    pub code: u32,
    pub message: String,
}

pub const BRIDGE: u32 = 99;
pub const XRK: u32 = 1;
pub const ZLIB: u32 = 2;
pub const ALFANO: u32 = 3;
pub const MATH: u32 = 4;
pub const DASH: u32 = 5;
pub const BANCO: u32 = 6;
pub const CONTA: u32 = 7;

impl Fault {
    pub fn new(domain: u32, code: u32, message: impl Into<String>) -> Fault {
        Fault { domain, code, message: message.into() }
    }
    /// Corpo de entrada malformado.
    pub fn malformed() -> Fault {
        Fault::new(BRIDGE, 1, "corpo da chamada malformado")
    }
    /// Op que este núcleo não implementa.
    pub fn unknown(op: u32) -> Fault {
        Fault::new(BRIDGE, 2, format!("op {} não existe neste núcleo", op))
    }
}

impl fmt::Display for Fault {
    fn fmt(&self, f: &mut fmt::Formatter<'_>) -> fmt::Result {
        write!(f, "{} ({}/{})", self.message, self.domain, self.code)
    }
}

pub type Res<T> = Result<T, Fault>;

/// Inteiros little-endian na posição `p` de um bloco já conferido.
pub fn u16_at(b: &[u8], p: usize) -> u16 {
    u16::from_le_bytes([b[p], b[p + 1]])
}

pub fn u32_at(b: &[u8], p: usize) -> u32 {
    u32::from_le_bytes(b[p..p + 4].try_into().unwrap())
}

pub fn i32_at(b: &[u8], p: usize) -> i32 {
    u32_at(b, p) as i32
}

pub struct Reader<'a> {
    b: &'a [u8],
    p: usize,
}

impl<'a> Reader<'a> {
    pub fn new(b: &'a [u8]) -> Reader<'a> {
        Reader { b, p: 0 }
    }
    fn need(&mut self, n: usize) -> Res<&'a [u8]> {
        if self.b.len() - self.p < n {
            return Err(Fault::malformed());
        }
        let s = &self.b[self.p..self.p + n];
        self.p += n;
        Ok(s)
    }
    pub fn u8(&mut self) -> Res<u8> {
        Ok(self.need(1)?[0])
    }
    pub fn bool(&mut self) -> Res<bool> {
        Ok(self.u8()? != 0)
    }
    pub fn u32(&mut self) -> Res<u32> {
        Ok(u32::from_le_bytes(self.need(4)?.try_into().unwrap()))
    }
    pub fn i64(&mut self) -> Res<i64> {
        Ok(i64::from_le_bytes(self.need(8)?.try_into().unwrap()))
    }
    pub fn count(&mut self) -> Res<usize> {
        Ok(self.u32()? as usize)
    }
    pub fn f64(&mut self) -> Res<f64> {
        Ok(f64::from_bits(u64::from_le_bytes(self.need(8)?.try_into().unwrap())))
    }
    pub fn str(&mut self) -> Res<String> {
        let n = self.count()?;
        String::from_utf8(self.need(n)?.to_vec()).map_err(|_| Fault::malformed())
    }
    pub fn data(&mut self) -> Res<&'a [u8]> {
        let n = self.count()?;
        self.need(n)
    }
    pub fn f64s(&mut self) -> Res<Vec<f64>> {
        let n = self.count()?;
        self.f64s_raw(n)
    }
    fn f64s_raw(&mut self, n: usize) -> Res<Vec<f64>> {
        let raw = self.need(n.checked_mul(8).ok_or_else(Fault::malformed)?)?;
        Ok(raw.chunks_exact(8).map(|c| f64::from_bits(u64::from_le_bytes(c.try_into().unwrap()))).collect())
    }
    pub fn opt_f64(&mut self) -> Res<Option<f64>> {
        Ok(if self.bool()? { Some(self.f64()?) } else { None })
    }
    pub fn opt_i64(&mut self) -> Res<Option<i64>> {
        Ok(if self.bool()? { Some(self.i64()?) } else { None })
    }
    pub fn opt_str(&mut self) -> Res<Option<String>> {
        Ok(if self.bool()? { Some(self.str()?) } else { None })
    }
    pub fn opt_f64s(&mut self) -> Res<Vec<Option<f64>>> {
        let n = self.count()?;
        let mask = self.need(n)?;
        let vals = self.f64s_raw(n)?;
        Ok(mask.iter().zip(vals).map(|(m, v)| if *m != 0 { Some(v) } else { None }).collect())
    }
    pub fn strs(&mut self) -> Res<Vec<String>> {
        let n = self.count()?;
        if n > (self.b.len() - self.p) / 4 {
            return Err(Fault::malformed());
        }
        (0..n).map(|_| self.str()).collect()
    }
    /// Lista: contagem e depois cada item.
    pub fn list<T>(&mut self, mut f: impl FnMut(&mut Reader<'a>) -> Res<T>) -> Res<Vec<T>> {
        let n = self.count()?;
        if n > self.b.len() - self.p {
            return Err(Fault::malformed());
        }
        (0..n).map(|_| f(self)).collect()
    }
}

#[derive(Default)]
pub struct Writer {
    pub b: Vec<u8>,
}

impl Writer {
    pub fn new() -> Writer {
        Writer { b: Vec::new() }
    }
    pub fn u8(&mut self, v: u8) {
        self.b.push(v);
    }
    pub fn bool(&mut self, v: bool) {
        self.u8(v as u8);
    }
    pub fn u32(&mut self, v: u32) {
        self.b.extend_from_slice(&v.to_le_bytes());
    }
    pub fn i64(&mut self, v: i64) {
        self.b.extend_from_slice(&v.to_le_bytes());
    }
    pub fn count(&mut self, n: usize) {
        self.u32(n as u32);
    }
    pub fn f64(&mut self, v: f64) {
        self.b.extend_from_slice(&v.to_bits().to_le_bytes());
    }
    pub fn str(&mut self, s: &str) {
        self.data(s.as_bytes());
    }
    pub fn data(&mut self, d: &[u8]) {
        self.count(d.len());
        self.b.extend_from_slice(d);
    }
    pub fn f64s(&mut self, v: &[f64]) {
        self.count(v.len());
        for x in v {
            self.f64(*x);
        }
    }
    pub fn opt_f64(&mut self, v: Option<f64>) {
        match v {
            Some(d) => {
                self.u8(1);
                self.f64(d)
            }
            None => self.u8(0),
        }
    }
    pub fn opt_i64(&mut self, v: Option<i64>) {
        match v {
            Some(d) => {
                self.u8(1);
                self.i64(d)
            }
            None => self.u8(0),
        }
    }
    pub fn opt_str(&mut self, v: Option<&str>) {
        match v {
            Some(s) => {
                self.u8(1);
                self.str(s)
            }
            None => self.u8(0),
        }
    }
    pub fn opt_f64s(&mut self, v: &[Option<f64>]) {
        self.count(v.len());
        for x in v {
            self.u8(x.is_some() as u8);
        }
        for x in v {
            self.f64(x.unwrap_or(0.0));
        }
    }
    pub fn strs<S: AsRef<str>>(&mut self, v: &[S]) {
        self.count(v.len());
        for s in v {
            self.str(s.as_ref());
        }
    }
}
