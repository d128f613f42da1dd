//! zlib (RFC 1950) sobre deflate (RFC 1951): `ZlibInflate` descomprime um fluxo inteiro, com o
//! adler-32 conferido; `ZlibStored` embrulha bytes em blocos deflate sem compressão.

use crate::wire::{Fault, Reader, Res, Writer, ZLIB};

fn damaged(why: &str) -> Fault {
    Fault::new(ZLIB, 1, format!("fluxo zlib inválido: {}", why))
}

pub fn adler32(data: &[u8]) -> u32 {
    let (mut a, mut b) = (1u32, 0u32);
    for chunk in data.chunks(5552) {
        for &x in chunk {
            a += x as u32;
            b += a;
        }
        a %= 65521;
        b %= 65521;
    }
    (b << 16) | a
}

struct Bits<'a> {
    d: &'a [u8],
    p: usize,
    bit: u32,
    nbits: u32,
}

impl<'a> Bits<'a> {
    fn need(&mut self, n: u32) -> Res<u32> {
        while self.nbits < n {
            let byte = *self.d.get(self.p).ok_or_else(|| damaged("fim inesperado"))?;
            self.p += 1;
            self.bit |= (byte as u32) << self.nbits;
            self.nbits += 8;
        }
        let v = self.bit & ((1u64 << n) - 1) as u32;
        self.bit >>= n;
        self.nbits -= n;
        Ok(v)
    }
    fn align(&mut self) {
        self.bit = 0;
        self.nbits = 0;
    }
}

/// Código de Huffman canônico: contagem por comprimento e símbolos em ordem.
struct Huffman {
    counts: [u16; 16],
    symbols: Vec<u16>,
}

impl Huffman {
    fn new(lengths: &[u8]) -> Res<Huffman> {
        let mut counts = [0u16; 16];
        for &l in lengths {
            counts[l as usize] += 1;
        }
        counts[0] = 0;
        let mut offs = [0u16; 16];
        for i in 1..16 {
            offs[i] = offs[i - 1] + counts[i - 1];
        }
        let mut symbols = vec![0u16; lengths.len()];
        for (s, &l) in lengths.iter().enumerate() {
            if l != 0 {
                symbols[offs[l as usize] as usize] = s as u16;
                offs[l as usize] += 1;
            }
        }
        Ok(Huffman { counts, symbols })
    }

    fn decode(&self, b: &mut Bits) -> Res<u16> {
        let (mut code, mut first, mut index) = (0i32, 0i32, 0i32);
        for len in 1..16 {
            code |= b.need(1)? as i32;
            let count = self.counts[len] as i32;
            if code - count < first {
                return Ok(self.symbols[(index + (code - first)) as usize]);
            }
            index += count;
            first = (first + count) << 1;
            code <<= 1;
        }
        Err(damaged("código de Huffman inválido"))
    }
}

const LEN_BASE: [u16; 29] =
    [3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31, 35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258];
const LEN_EXTRA: [u8; 29] = [0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 0];
const DIST_BASE: [u16; 30] = [
    1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193, 257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145,
    8193, 12289, 16385, 24577,
];
const DIST_EXTRA: [u8; 30] =
    [0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13];
const CL_ORDER: [usize; 19] = [16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15];

fn codes(b: &mut Bits, out: &mut Vec<u8>, lit: &Huffman, dist: &Huffman) -> Res<()> {
    loop {
        let sym = lit.decode(b)? as usize;
        if sym < 256 {
            out.push(sym as u8);
        } else if sym == 256 {
            return Ok(());
        } else {
            let i = sym - 257;
            if i >= 29 {
                return Err(damaged("comprimento inválido"));
            }
            let len = LEN_BASE[i] as usize + b.need(LEN_EXTRA[i] as u32)? as usize;
            let d = dist.decode(b)? as usize;
            if d >= 30 {
                return Err(damaged("distância inválida"));
            }
            let back = DIST_BASE[d] as usize + b.need(DIST_EXTRA[d] as u32)? as usize;
            if back > out.len() {
                return Err(damaged("distância antes do início"));
            }
            let from = out.len() - back;
            for k in 0..len {
                out.push(out[from + k]);
            }
        }
    }
}

fn dynamic(b: &mut Bits) -> Res<(Huffman, Huffman)> {
    let nlen = b.need(5)? as usize + 257;
    let ndist = b.need(5)? as usize + 1;
    let ncode = b.need(4)? as usize + 4;
    let mut cl = [0u8; 19];
    for &o in CL_ORDER.iter().take(ncode) {
        cl[o] = b.need(3)? as u8;
    }
    let clh = Huffman::new(&cl)?;
    let mut lengths = Vec::with_capacity(nlen + ndist);
    while lengths.len() < nlen + ndist {
        let sym = clh.decode(b)?;
        match sym {
            0..=15 => lengths.push(sym as u8),
            16 => {
                let prev = *lengths.last().ok_or_else(|| damaged("repetição sem comprimento anterior"))?;
                for _ in 0..3 + b.need(2)? {
                    lengths.push(prev);
                }
            }
            17 => lengths.extend(std::iter::repeat(0).take(3 + b.need(3)? as usize)),
            _ => lengths.extend(std::iter::repeat(0).take(11 + b.need(7)? as usize)),
        }
    }
    if lengths.len() > nlen + ndist {
        return Err(damaged("comprimentos demais"));
    }
    Ok((Huffman::new(&lengths[..nlen])?, Huffman::new(&lengths[nlen..])?))
}

/// Descomprime um fluxo deflate cru; devolve os bytes e onde o fluxo terminou.
pub fn deflate(d: &[u8]) -> Res<(Vec<u8>, usize)> {
    let mut b = Bits { d, p: 0, bit: 0, nbits: 0 };
    let mut out = Vec::new();
    loop {
        let last = b.need(1)?;
        match b.need(2)? {
            0 => {
                b.align();
                let p = b.p;
                if d.len() < p + 4 {
                    return Err(damaged("bloco guardado cortado"));
                }
                let len = u16::from_le_bytes([d[p], d[p + 1]]) as usize;
                let nlen = u16::from_le_bytes([d[p + 2], d[p + 3]]) as usize;
                if len != !nlen & 0xffff || d.len() < p + 4 + len {
                    return Err(damaged("bloco guardado inválido"));
                }
                out.extend_from_slice(&d[p + 4..p + 4 + len]);
                b.p = p + 4 + len;
            }
            1 => {
                let mut l = [8u8; 288];
                l[144..256].iter_mut().for_each(|x| *x = 9);
                l[256..280].iter_mut().for_each(|x| *x = 7);
                codes(&mut b, &mut out, &Huffman::new(&l)?, &Huffman::new(&[5u8; 30])?)?;
            }
            2 => {
                let (lit, dist) = dynamic(&mut b)?;
                codes(&mut b, &mut out, &lit, &dist)?;
            }
            _ => return Err(damaged("tipo de bloco reservado")),
        }
        if last == 1 {
            return Ok((out, b.p));
        }
    }
}

/// Fluxo zlib: cabeçalho de 2 bytes, deflate e adler-32 do resultado.
pub fn inflate(d: &[u8]) -> Res<Vec<u8>> {
    if d.len() < 6 {
        return Err(damaged("curto demais"));
    }
    let (cmf, flg) = (d[0], d[1]);
    if cmf & 0x0f != 8 || cmf >> 4 > 7 || ((cmf as u16) << 8 | flg as u16) % 31 != 0 {
        return Err(damaged("cabeçalho"));
    }
    if flg & 0x20 != 0 {
        return Err(damaged("dicionário predefinido"));
    }
    let (out, used) = deflate(&d[2..])?;
    let end = 2 + used;
    if d.len() < end + 4 || u32::from_be_bytes(d[end..end + 4].try_into().unwrap()) != adler32(&out) {
        return Err(damaged("adler-32"));
    }
    Ok(out)
}

/// Fluxo zlib de blocos guardados (sem compressão).
pub fn stored(data: &[u8]) -> Vec<u8> {
    let mut out = vec![0x78, 0x01];
    let mut chunks = data.chunks(65535).peekable();
    if chunks.peek().is_none() {
        out.extend_from_slice(&[1, 0, 0, 0xff, 0xff]);
    }
    while let Some(c) = chunks.next() {
        out.push(chunks.peek().is_none() as u8);
        let n = c.len() as u16;
        out.extend_from_slice(&n.to_le_bytes());
        out.extend_from_slice(&(!n).to_le_bytes());
        out.extend_from_slice(c);
    }
    out.extend_from_slice(&adler32(data).to_be_bytes());
    out
}

pub fn call(op: u32, r: &mut Reader, w: &mut Writer) -> Res<()> {
    let data = r.data()?;
    match op {
        1 => w.data(&inflate(data)?),
        2 => w.data(&stored(data)),
        _ => return Err(Fault::unknown(op)),
    }
    Ok(())
}
