//! Canais matemáticos e o catálogo de canais derivados (ops 50–60).
//!
//! A linguagem é a das fórmulas dos .ajmc que o app importa (ajuda da página de canais): números, canais pelo
//! nome (solto, `rpm`, ou entre aspas, `"GPS Speed"`, com a unidade opcional entre colchetes,
//! `"GPS Speed"[m/s]`), `+ - * / ^`, parênteses, comparações (`< > <= >= == !=` ou LT GT LE GE
//! EQ NE), AND/OR/NOT e as funções de `FUNCS`. `"{água}"` e `"{escape}"` são as temperaturas do
//! arquivo, com qualquer nome. Cada canal sai amostrado na sua frequência entre o primeiro e o
//! último ponto do GPS (o enquadramento que o C# manda).

use crate::codec::{read_session, write_channels, Channel, Session};
use crate::wire::{Fault, Reader, Res, Writer};
use std::collections::HashMap;

pub fn call(op: u32, r: &mut Reader, w: &mut Writer) -> Res<()> {
    match op {
        50 => w.opt_str(parse(&r.str()?).err().as_deref()),
        51 => match parse(&r.str()?) {
            Ok(n) => {
                w.bool(true);
                let mut v = Vec::new();
                refs(&n, &mut v);
                w.strs(&v);
            }
            Err(_) => w.bool(false),
        },
        52 => {
            let maths = read_maths(r)?;
            let s = read_session(r)?;
            let mut env = Env::new(&s, &maths);
            let (mut out, mut errs) = (Vec::new(), Vec::new());
            for m in &maths {
                match env.channel(&m.name) {
                    Ok(c) => out.push(c),
                    Err(e) => errs.push((m.name.clone(), e)),
                }
            }
            write_channels(w, &out);
            w.count(errs.len());
            for (n, e) in errs {
                w.str(&n);
                w.str(&e);
            }
        }
        53 => w.strs(&needs(&read_maths(r)?, &[])),
        55 => {
            w.count(CATALOG.len());
            for e in CATALOG {
                w.str(e.id);
                w.str(e.name);
                w.str(e.unit);
                w.u8(e.cat);
                w.str(e.note);
                w.opt_str(e.formula.filter(|_| e.shown));
                w.f64(e.freq);
                w.bool(e.stepped);
                w.bool(e.formula.is_none());
                w.opt_str(None);
            }
        }
        56 => {
            let names = r.strs()?;
            let maths = read_maths(r)?;
            w.strs(&needs(&maths, &names));
        }
        57 => {
            let maths = read_maths(r)?;
            let s = read_session(r)?;
            let mut env = Env::new(&s, &maths);
            // Os do catálogo (ou o canal do piloto que o substitui) e depois os demais do piloto.
            let mut out: Vec<Channel> = CATALOG
                .iter()
                .filter(|e| e.formula.is_some())
                .filter_map(|e| env.channel(e.name).ok())
                .collect();
            for m in maths.iter().filter(|m| replaced(&m.name).is_none()) {
                if let Ok(c) = env.channel(&m.name) {
                    out.push(c);
                }
            }
            write_channels(w, &out);
        }
        58 => {
            let id = r.str()?;
            let names: Vec<String> = r.strs()?.iter().map(|n| n.to_lowercase()).collect();
            let e = CATALOG.iter().find(|e| e.id == id);
            let lacks: Vec<String> = match e {
                Some(e) if e.formula.is_some() && !names.contains(&e.name.to_lowercase()) => {
                    let mut leaves = Vec::new();
                    leaves_of(e.formula.unwrap(), &[], &names, true, &mut leaves, 0);
                    leaves.into_iter().filter(|l| !names.contains(&l.to_lowercase())).collect()
                }
                _ => Vec::new(),
            };
            w.str(&match lacks.len() {
                0 => String::new(),
                1 => format!("Falta o canal {}", lacks[0]),
                _ => format!("Faltam os canais {}", lacks.join(", ")),
            });
        }
        59 => {
            let (_, name, unit) = (r.str()?, r.str()?, r.str()?);
            w.u8(category(&name, &unit));
        }
        60 => {
            let (_, name, _) = (r.str()?, r.str()?, r.str()?);
            let n = name.to_lowercase();
            w.bool(n == "rpm" || alias(&n, "{água}") || alias(&n, "{escape}"));
        }
        _ => return Err(Fault::unknown(op)),
    }
    Ok(())
}

// ------------------------------------------------------------------ catálogo

struct Entry {
    id: &'static str,
    name: &'static str,
    unit: &'static str,
    cat: u8,
    note: &'static str,
    /// Como se calcula; None nos que comparam voltas (o C# os calcula sobre os traçados).
    formula: Option<&'static str>,
    /// Se a fórmula aparece para o piloto (e se um canal dele pode substituí-la).
    shown: bool,
    freq: f64,
    stepped: bool,
}

const fn entry(id: &'static str, name: &'static str, unit: &'static str, cat: u8, note: &'static str,
    formula: Option<&'static str>, shown: bool, freq: f64, stepped: bool) -> Entry {
    Entry { id, name, unit, cat, note, formula, shown, freq, stepped }
}

/// Categorias: o índice de `ChannelCategory` (Time 0, Pedals 1, Corner 2, Grip 3, Engine 4,
/// Temperature 5, Other 6). A ordem é a da tela.
const CATALOG: &[Entry] = &[
    entry("gpsSpeed", "Velocidade GPS", "km/h", 0, "Velocidade medida pelo GPS.",
        Some("\"GPS Speed\"[km/h]"), true, 20.0, false),
    entry("delta", "Delta", "s", 0, "Tempo ganho (−) ou perdido (+) para a volta de referência ao longo da pista.",
        None, false, 10.0, false),
    entry("speedDiff", "Diferença de velocidade", "km/h", 0, "Velocidade da volta menos a da referência no mesmo ponto da pista.",
        None, false, 10.0, false),
    entry("sectorDelta", "Delta do setor", "s", 0, "O delta zerado no começo de cada setor: o que se ganha ou perde dentro dele.",
        None, false, 10.0, false),
    entry("brakeG", "Frenagem", "g", 1, "Desaceleração além de 0,2 g, estimada pelo GPS.",
        Some("IF(\"Aceleração longitudinal\" LT -0.2, -\"Aceleração longitudinal\", 0)"), false, 20.0, false),
    entry("brakeOn", "Freando", "", 1, "Se passa de 0,2 g de desaceleração.",
        Some("\"Aceleração longitudinal\" LT -0.2"), true, 20.0, true),
    entry("brakeTime", "Tempo de freio", "s", 1, "Tempo freando desde o começo da volta.",
        Some("LAP_INTEG(\"Freando\")"), true, 20.0, false),
    entry("phase", "Fase", "", 1, "Freando, acelerando ou rolando, pela aceleração longitudinal.",
        Some("IF(\"Aceleração longitudinal\" LT -0.2, -1, IF(\"Aceleração longitudinal\" GT 0.05, 1, 0))"), true, 20.0, true),
    entry("invRadius", "Curvatura", "1/m", 2, "O inverso do raio da curva, pelo rumo e a velocidade do GPS.",
        Some("ROLL_AVG(DERIV_ANG(\"GPS Heading\"[°]) / 57.29578 / MAX(\"GPS Speed\"[m/s], 2), 0.3)"), false, 20.0, false),
    entry("radius", "Raio", "m", 2, "Raio da trajetória; 1000 m nas retas.",
        Some("MIN(1 / ABS(\"Curvatura\"), 1000)"), true, 20.0, false),
    entry("gpsLatAcc", "Aceleração lateral", "g", 3, "Aceleração para o lado, pelo GPS.",
        Some("\"Curvatura\" * \"GPS Speed\"[m/s] ^ 2 / 9.80665"), true, 20.0, false),
    entry("gpsLonAcc", "Aceleração longitudinal", "g", 3, "Aceleração para a frente (+) e frenagem (−), pelo GPS.",
        Some("ROLL_AVG(DERIV(\"GPS Speed\"[m/s]), 0.3) / 9.80665"), true, 20.0, false),
    entry("gComb", "Aceleração combinada", "g", 3, "Lateral e longitudinal somadas: quanto se pede do pneu.",
        Some("SQRT(\"Aceleração lateral\" ^ 2 + \"Aceleração longitudinal\" ^ 2)"), true, 20.0, false),
    entry("rpmSpeed", "RPM por velocidade", "rpm/km/h", 4, "Rotação por km/h: mostra a relação e a patinação.",
        Some("\"RPM\" / MAX(\"Velocidade GPS\", 5)"), true, 10.0, false),
];

/// O canal do catálogo que um canal do piloto com esse nome substitui (`ChannelCatalog.ReplacedBy`).
fn replaced(name: &str) -> Option<&'static Entry> {
    CATALOG.iter().find(|e| e.shown && e.name.to_lowercase() == name.to_lowercase())
}

fn category(name: &str, unit: &str) -> u8 {
    let (n, u) = (name.to_lowercase(), unit.to_lowercase());
    let has = |ws: &[&str]| ws.iter().any(|w| n.contains(w));
    if has(&["temp", "egt", "h2o"]) || u.contains('°') || u == "c" {
        5
    } else if has(&["rpm", "motor", "engine", "gear", "marcha", "lambda", "bat"]) || u == "rpm" {
        4
    } else if has(&["brake", "freio", "throttle", "acelerador", "pedal", "tps"]) {
        1
    } else if has(&["steer", "volante", "radius", "raio", "yaw"]) {
        2
    } else if has(&["acc", "g force"]) || u == "g" {
        3
    } else if has(&["speed", "velocidade", "lap", "volta"]) || u == "km/h" || u == "m/s" {
        0
    } else {
        6
    }
}

/// Se o canal de nome `n` (minúsculo) é o que o apelido `{água}`/`{escape}` designa.
fn alias(n: &str, a: &str) -> bool {
    let words: &[&str] = match a {
        "{água}" | "{agua}" => &["water", "agua", "água", "h2o"],
        "{escape}" => &["exhaust", "escape", "egt", "exh"],
        _ => return false,
    };
    words.iter().any(|w| n.contains(w))
}

// ------------------------------------------------------------------ canais do piloto

struct Math {
    name: String,
    formula: String,
    unit: String,
    freq: f64,
}

fn read_maths(r: &mut Reader) -> Res<Vec<Math>> {
    r.list(|r| {
        let m = Math { name: r.str()?, formula: r.str()?, unit: r.str()?, freq: r.f64()? };
        r.str()?;
        r.str()?;
        Ok(m)
    })
}

/// Fórmula, unidade, frequência, degrau e id de um canal a calcular, pelo nome em minúsculas:
/// o do piloto antes do catálogo.
fn def<'a>(name: &str, maths: &'a [Math]) -> Option<(&'a str, String, f64, bool, String)> {
    if let Some(m) = maths.iter().find(|m| m.name.to_lowercase() == name) {
        let id = replaced(&m.name).map(|e| e.id.to_string()).unwrap_or(format!("math:{}", m.name));
        let stepped = replaced(&m.name).is_some_and(|e| e.stepped);
        return Some((m.formula.as_str(), m.unit.clone(), m.freq, stepped, id));
    }
    CATALOG
        .iter()
        .find(|e| e.formula.is_some() && e.name.to_lowercase() == name)
        .map(|e| (e.formula.unwrap(), e.unit.to_string(), e.freq, e.stepped, e.id.to_string()))
}

/// Os canais gravados (pelo nome como a fórmula os escreve) de que a fórmula depende, seguindo os
/// canais calculados que ela cita (salvo, com `have`, os que a sessão já tem). Apelidos viram o
/// nome do canal da sessão, se houver.
fn leaves_of(formula: &str, maths: &[Math], names: &[String], have: bool, out: &mut Vec<String>, depth: usize) {
    let Ok(n) = parse(formula) else { return };
    let mut v = Vec::new();
    refs(&n, &mut v);
    for r in v {
        let l = r.to_lowercase();
        let r = names.iter().find(|n| alias(n, &l)).cloned().unwrap_or(r);
        match def(&l, maths) {
            _ if have && names.contains(&l) => {}
            Some((f, ..)) if depth < 8 => leaves_of(f, maths, names, have, out, depth + 1),
            _ if !out.iter().any(|o| o.eq_ignore_ascii_case(&r)) => out.push(r),
            _ => {}
        }
    }
}

/// Os nomes (minúsculos) dos canais gravados que o catálogo e os canais do piloto pedem.
fn needs(maths: &[Math], names: &[String]) -> Vec<String> {
    let names: Vec<String> = names.iter().map(|n| n.to_lowercase()).collect();
    let mut out = Vec::new();
    for f in CATALOG.iter().filter_map(|e| e.formula).chain(maths.iter().map(|m| m.formula.as_str())) {
        leaves_of(f, maths, &names, false, &mut out, 0);
    }
    out.into_iter().map(|n| n.to_lowercase()).collect()
}

// ------------------------------------------------------------------ fórmula

#[derive(Debug)]
enum Node {
    Num(f64),
    Chan(String, Option<String>),
    Neg(Box<Node>),
    Bin(&'static str, Box<Node>, Box<Node>),
    Call(&'static str, Vec<Node>),
}

/// Funções e quantos argumentos levam.
const FUNCS: &[(&str, usize)] = &[
    ("IF", 3), ("ABS", 1), ("SQRT", 1), ("MIN", 2), ("MAX", 2), ("DERIV", 1), ("DERIV_ANG", 1),
    ("INTEG", 1), ("LAP_INTEG", 1), ("MEDIAN_FILT", 2), ("ROLL_AVG", 2),
];

#[derive(Debug, Clone, PartialEq)]
enum Tok {
    Num(f64),
    Word(String),
    Quoted(String),
    Unit(String),
    Sym(&'static str),
}

const SYMS: &[&str] = &["<=", ">=", "==", "!=", "<>", "<", ">", "=", "+", "-", "*", "/", "^", "(", ")", ","];

fn lex(s: &str) -> Result<Vec<Tok>, String> {
    let c: Vec<char> = s.chars().collect();
    let (mut i, mut out) = (0, Vec::new());
    while i < c.len() {
        let ch = c[i];
        if ch.is_whitespace() {
            i += 1;
        } else if ch.is_ascii_digit() || ch == '.' {
            let st = i;
            while i < c.len() && (c[i].is_ascii_digit() || c[i] == '.') {
                i += 1;
            }
            if i < c.len() && (c[i] == 'e' || c[i] == 'E') && i + 1 < c.len() && (c[i + 1].is_ascii_digit() || "+-".contains(c[i + 1])) {
                i += 2;
                while i < c.len() && c[i].is_ascii_digit() {
                    i += 1;
                }
            }
            let t: String = c[st..i].iter().collect();
            out.push(Tok::Num(t.parse().map_err(|_| format!("número inválido: {}", t))?));
        } else if ch.is_alphabetic() || ch == '_' {
            let st = i;
            while i < c.len() && (c[i].is_alphanumeric() || c[i] == '_') {
                i += 1;
            }
            out.push(Tok::Word(c[st..i].iter().collect()));
        } else if ch == '"' || ch == '[' {
            let close = if ch == '"' { '"' } else { ']' };
            let st = i + 1;
            i = st;
            while i < c.len() && c[i] != close {
                i += 1;
            }
            if i >= c.len() {
                return Err(if ch == '"' { "aspas sem fechar".into() } else { "colchete sem fechar".into() });
            }
            let t: String = c[st..i].iter().collect();
            i += 1;
            if t.trim().is_empty() {
                return Err(if ch == '"' { "nome de canal vazio".into() } else { "unidade vazia".into() });
            }
            out.push(if ch == '"' { Tok::Quoted(t) } else { Tok::Unit(t.trim().to_string()) });
        } else if let Some(sym) = SYMS.iter().find(|y| c[i..].iter().take(y.len()).copied().eq(y.chars())) {
            out.push(Tok::Sym(sym));
            i += sym.len();
        } else {
            return Err(format!("caractere inesperado: {}", ch));
        }
    }
    Ok(out)
}

struct Parser {
    t: Vec<Tok>,
    p: usize,
}

/// Operadores por nível de precedência, do mais fraco; as palavras valem como os símbolos.
const LEVELS: &[&[(&str, &str)]] = &[
    &[("OR", "OR")],
    &[("AND", "AND")],
    &[("LT", "<"), ("<", "<"), ("GT", ">"), (">", ">"), ("LE", "<="), ("<=", "<="), ("GE", ">="), (">=", ">="),
      ("EQ", "=="), ("==", "=="), ("=", "=="), ("NE", "!="), ("!=", "!="), ("<>", "!=")],
    &[("+", "+"), ("-", "-")],
    &[("*", "*"), ("/", "/")],
];

impl Parser {
    fn peek_op(&self, level: usize) -> Option<&'static str> {
        let text = match self.t.get(self.p)? {
            Tok::Sym(s) => s.to_string(),
            Tok::Word(w) => w.to_uppercase(),
            _ => return None,
        };
        LEVELS[level].iter().find(|(k, _)| *k == text).map(|(_, o)| *o)
    }

    fn binary(&mut self, level: usize) -> Result<Node, String> {
        if level == LEVELS.len() {
            return self.unary();
        }
        let mut a = self.binary(level + 1)?;
        while let Some(op) = self.peek_op(level) {
            self.p += 1;
            a = Node::Bin(op, Box::new(a), Box::new(self.binary(level + 1)?));
        }
        Ok(a)
    }

    fn unary(&mut self) -> Result<Node, String> {
        match self.t.get(self.p) {
            Some(Tok::Sym("-")) => {
                self.p += 1;
                Ok(Node::Neg(Box::new(self.unary()?)))
            }
            Some(Tok::Sym("+")) => {
                self.p += 1;
                self.unary()
            }
            Some(Tok::Word(w)) if w.eq_ignore_ascii_case("NOT") => {
                self.p += 1;
                Ok(Node::Bin("==", Box::new(self.unary()?), Box::new(Node::Num(0.0))))
            }
            _ => self.power(),
        }
    }

    fn power(&mut self) -> Result<Node, String> {
        let a = self.primary()?;
        if self.t.get(self.p) == Some(&Tok::Sym("^")) {
            self.p += 1;
            return Ok(Node::Bin("^", Box::new(a), Box::new(self.unary()?)));
        }
        Ok(a)
    }

    fn unit(&mut self) -> Option<String> {
        if let Some(Tok::Unit(u)) = self.t.get(self.p) {
            self.p += 1;
            return Some(u.clone());
        }
        None
    }

    fn primary(&mut self) -> Result<Node, String> {
        let tok = self.t.get(self.p).cloned().ok_or("fórmula incompleta: falta um valor")?;
        self.p += 1;
        match tok {
            Tok::Num(v) => Ok(Node::Num(v)),
            Tok::Quoted(n) => Ok(Node::Chan(n, self.unit())),
            Tok::Word(w) if self.t.get(self.p) == Some(&Tok::Sym("(")) => {
                let up = w.to_uppercase();
                let &(f, arity) = FUNCS.iter().find(|(f, _)| *f == up).ok_or(format!("função desconhecida: {}", w))?;
                self.p += 1;
                let mut args = vec![self.binary(0)?];
                while self.t.get(self.p) == Some(&Tok::Sym(",")) {
                    self.p += 1;
                    args.push(self.binary(0)?);
                }
                self.close()?;
                if args.len() != arity {
                    return Err(format!("{} leva {} argumento(s)", f, arity));
                }
                Ok(Node::Call(f, args))
            }
            Tok::Word(w) if LEVELS.iter().flat_map(|l| l.iter()).any(|(k, _)| w.eq_ignore_ascii_case(k)) || w.eq_ignore_ascii_case("NOT") => {
                Err(format!("esperava um valor antes de {}", w))
            }
            Tok::Word(w) => Ok(Node::Chan(w, self.unit())),
            Tok::Sym("(") => {
                let n = self.binary(0)?;
                self.close()?;
                Ok(n)
            }
            Tok::Sym(s) => Err(format!("esperava um valor antes de {}", s)),
            Tok::Unit(u) => Err(format!("unidade [{}] sem canal", u)),
        }
    }

    fn close(&mut self) -> Result<(), String> {
        if self.t.get(self.p) != Some(&Tok::Sym(")")) {
            return Err("parêntese sem fechar".into());
        }
        self.p += 1;
        Ok(())
    }
}

fn parse(s: &str) -> Result<Node, String> {
    let t = lex(s)?;
    if t.is_empty() {
        return Err("fórmula vazia".into());
    }
    let mut p = Parser { t, p: 0 };
    let n = p.binary(0)?;
    match p.t.get(p.p) {
        None => Ok(n),
        Some(Tok::Sym(")")) => Err("parêntese fechado sem abrir".into()),
        Some(_) => Err("falta um operador entre dois valores".into()),
    }
}

/// Os canais citados, na ordem em que aparecem, sem repetir (sem caixa).
fn refs(n: &Node, out: &mut Vec<String>) {
    match n {
        Node::Num(_) => {}
        Node::Chan(c, _) => {
            if !out.iter().any(|o| o.to_lowercase() == c.to_lowercase()) {
                out.push(c.clone())
            }
        }
        Node::Neg(a) => refs(a, out),
        Node::Bin(_, a, b) => {
            refs(a, out);
            refs(b, out)
        }
        Node::Call(_, v) => v.iter().for_each(|a| refs(a, out)),
    }
}

// ------------------------------------------------------------------ cálculo

/// Unidades que `[..]` converte: grandeza, fator e deslocamento para a unidade de base.
fn unit_of(u: &str) -> Option<(u8, f64, f64)> {
    Some(match u.trim().to_lowercase().as_str() {
        "m/s" => (0, 1.0, 0.0),
        "km/h" | "kmh" => (0, 1.0 / 3.6, 0.0),
        "mph" => (0, 0.44704, 0.0),
        "g" => (1, 9.80665, 0.0),
        "m/s2" | "m/s²" => (1, 1.0, 0.0),
        "°c" | "c" => (2, 1.0, 0.0),
        "°f" | "f" => (2, 5.0 / 9.0, -160.0 / 9.0),
        "m" => (3, 1.0, 0.0),
        "km" => (3, 1000.0, 0.0),
        "s" => (4, 1.0, 0.0),
        "ms" => (4, 0.001, 0.0),
        "rad" => (5, 1.0, 0.0),
        "°" | "deg" => (5, std::f64::consts::PI / 180.0, 0.0),
        _ => return None,
    })
}

fn convert(v: &mut [f64], from: &str, to: &str) {
    if let (Some((a, fa, oa)), Some((b, fb, ob))) = (unit_of(from), unit_of(to)) {
        if a == b {
            v.iter_mut().for_each(|x| *x = (*x * fa + oa - ob) / fb);
        }
    }
}

/// `TelemetryChannel.ValueAt`: NaN fora do gravado e nos buracos de mais de 1,5 s.
fn value_at(c: &Channel, t: f64) -> f64 {
    let (ts, vs) = (&c.times, &c.values);
    let n = ts.len().min(vs.len());
    if n == 0 || t < ts[0] || t > ts[n - 1] {
        return f64::NAN;
    }
    let i = ts[..n].partition_point(|&x| x < t);
    if ts[i] == t {
        return vs[i];
    }
    let dt = ts[i] - ts[i - 1];
    if !(dt > 0.0 && dt <= 1.5) {
        return f64::NAN;
    }
    let (a, mut b) = (vs[i - 1], vs[i]);
    // Um ângulo que dá a volta (359 → 1) passa pelo caminho curto, não pelos 180 do meio.
    let wraps = unit_of(&c.unit).is_some_and(|u| u.0 == 5) && (b - a).abs() > 180.0;
    if wraps {
        b -= 360.0 * (b - a).signum();
    }
    let v = if c.stepped { a } else { a + (b - a) * (t - ts[i - 1]) / dt };
    if wraps { v.rem_euclid(360.0) } else { v }
}

struct Env<'a> {
    s: &'a Session,
    maths: &'a [Math],
    done: HashMap<String, Result<Channel, String>>,
    busy: Vec<String>,
    frame: Option<(f64, f64)>,
}

struct Grid<'a> {
    times: Vec<f64>,
    dt: f64,
    laps: &'a [crate::codec::Lap],
}

impl<'a> Env<'a> {
    fn new(s: &'a Session, maths: &'a [Math]) -> Env<'a> {
        let g = &s.gps.t;
        let frame = if !g.is_empty() {
            Some((g[0], g[g.len() - 1]))
        } else {
            let ts = s.channels.iter().filter(|c| !c.times.is_empty());
            ts.clone().map(|c| c.times[0]).reduce(f64::min).zip(ts.map(|c| c.times[c.times.len() - 1]).reduce(f64::max))
        };
        Env { s, maths, done: HashMap::new(), busy: Vec::new(), frame }
    }

    /// O canal de nome `written` (sem caixa): calculado se há fórmula para ele, senão o gravado.
    fn channel(&mut self, written: &str) -> Result<Channel, String> {
        let lower = written.to_lowercase();
        let name = lower.as_str();
        if let Some(c) = self.done.get(name) {
            return c.clone();
        }
        let Some((formula, unit, freq, stepped, id)) = def(name, self.maths).filter(|_| !self.busy.iter().any(|b| b == name)) else {
            return self.recorded(name).ok_or_else(|| format!("falta o canal {}", written));
        };
        self.busy.push(name.to_string());
        let out = self.compute(formula, freq).map(|(times, values)| {
            let display = self.maths.iter().find(|m| m.name.to_lowercase() == name).map(|m| m.name.clone())
                .or_else(|| CATALOG.iter().find(|e| e.name.to_lowercase() == name).map(|e| e.name.to_string()))
                .unwrap_or_default();
            Channel { id, name: display, unit, times, values, stepped }
        });
        self.busy.pop();
        self.done.insert(name.to_string(), out.clone());
        out
    }

    fn recorded(&self, name: &str) -> Option<Channel> {
        let chs = &self.s.channels;
        chs.iter()
            .find(|c| c.name.to_lowercase() == name)
            .or_else(|| chs.iter().find(|c| alias(&c.name.to_lowercase(), name)))
            .cloned()
    }

    fn compute(&mut self, formula: &str, freq: f64) -> Result<(Vec<f64>, Vec<f64>), String> {
        let n = parse(formula)?;
        let (t0, t1) = self.frame.ok_or("a sessão não tem dados")?;
        let f = if freq > 0.0 { freq } else { 10.0 };
        let count = ((t1 - t0) * f).floor() + 1.0;
        if !(count >= 1.0 && count < 2e7) {
            return Err("a sessão não tem dados".into());
        }
        let times: Vec<f64> = (0..count as usize).map(|i| t0 + i as f64 / f).collect();
        let g = Grid { times, dt: 1.0 / f, laps: &self.s.laps };
        let v = self.eval(&n, &g)?;
        Ok((g.times, v))
    }

    fn eval(&mut self, n: &Node, g: &Grid) -> Result<Vec<f64>, String> {
        let len = g.times.len();
        Ok(match n {
            Node::Num(v) => vec![*v; len],
            Node::Chan(name, unit) => {
                let c = self.channel(name)?;
                let mut v: Vec<f64> = g.times.iter().map(|&t| value_at(&c, t)).collect();
                if let Some(u) = unit {
                    convert(&mut v, &c.unit, u);
                }
                v
            }
            Node::Neg(a) => self.eval(a, g)?.into_iter().map(|x| -x).collect(),
            Node::Bin(op, a, b) => {
                let (a, b) = (self.eval(a, g)?, self.eval(b, g)?);
                a.iter().zip(&b).map(|(&x, &y)| binop(op, x, y)).collect()
            }
            Node::Call(f, args) => {
                let mut a = Vec::new();
                for x in args {
                    a.push(self.eval(x, g)?);
                }
                call_fn(f, a, g)
            }
        })
    }
}

fn binop(op: &str, x: f64, y: f64) -> f64 {
    if x.is_nan() || y.is_nan() {
        return f64::NAN;
    }
    let b = |c: bool| c as u8 as f64;
    match op {
        "+" => x + y,
        "-" => x - y,
        "*" => x * y,
        "/" => x / y,
        "^" => x.powf(y),
        "<" => b(x < y),
        ">" => b(x > y),
        "<=" => b(x <= y),
        ">=" => b(x >= y),
        "==" => b(x == y),
        "!=" => b(x != y),
        "AND" => b(x != 0.0 && y != 0.0),
        _ => b(x != 0.0 || y != 0.0),
    }
}

fn call_fn(f: &str, mut a: Vec<Vec<f64>>, g: &Grid) -> Vec<f64> {
    let n = g.times.len();
    let x = std::mem::take(&mut a[0]);
    let map = |h: fn(f64) -> f64| -> Vec<f64> { x.iter().map(|&v| h(v)).collect() };
    // Janela em amostras de um argumento em segundos.
    let half = |w: &[f64]| {
        let s = w.iter().copied().find(|v| v.is_finite()).unwrap_or(0.0);
        ((s / g.dt / 2.0).round().max(0.0) as usize).min(n)
    };
    match f {
        "IF" => (0..n).map(|i| if x[i].is_nan() { f64::NAN } else if x[i] != 0.0 { a[1][i] } else { a[2][i] }).collect(),
        "ABS" => map(f64::abs),
        "SQRT" => map(f64::sqrt),
        "MIN" => x.iter().zip(&a[1]).map(|(&p, &q)| if p.is_nan() || q.is_nan() { f64::NAN } else { p.min(q) }).collect(),
        "MAX" => x.iter().zip(&a[1]).map(|(&p, &q)| if p.is_nan() || q.is_nan() { f64::NAN } else { p.max(q) }).collect(),
        "DERIV" | "DERIV_ANG" => (0..n)
            .map(|i| {
                let (lo, hi) = (i.saturating_sub(1), (i + 1).min(n - 1));
                let mut d = x[hi] - x[lo];
                if f == "DERIV_ANG" {
                    // Um ângulo em graus que dá a volta (359 → 1) andou 2 graus, não −358.
                    d = (d + 540.0).rem_euclid(360.0) - 180.0;
                }
                if hi > lo { d / ((hi - lo) as f64 * g.dt) } else { 0.0 }
            })
            .collect(),
        "INTEG" | "LAP_INTEG" => {
            let mut sum = 0.0;
            (0..n)
                .map(|i| {
                    let restart = f == "LAP_INTEG" && i > 0 && g.laps.iter().any(|l| g.times[i - 1] < l.start && l.start <= g.times[i]);
                    if restart {
                        sum = 0.0;
                    } else if i > 0 && x[i].is_finite() && x[i - 1].is_finite() {
                        sum += (x[i] + x[i - 1]) / 2.0 * g.dt;
                    }
                    sum
                })
                .collect()
        }
        _ => {
            let h = half(&a[1]);
            (0..n)
                .map(|i| {
                    let mut w: Vec<f64> = x[i.saturating_sub(h)..(i + h + 1).min(n)].iter().copied().filter(|v| v.is_finite()).collect();
                    if w.is_empty() || x[i].is_nan() {
                        return f64::NAN;
                    }
                    if f == "ROLL_AVG" {
                        return w.iter().sum::<f64>() / w.len() as f64;
                    }
                    w.sort_by(|p, q| p.total_cmp(q));
                    w[w.len() / 2]
                })
                .collect()
        }
    }
}

#[cfg(test)]
mod tests {
    use super::*;

    #[test]
    fn catalog_formulas_parse_and_ids_are_unique() {
        for e in CATALOG {
            if let Some(f) = e.formula {
                assert!(parse(f).is_ok(), "{}: {:?}", e.id, parse(f));
            }
            assert_eq!(CATALOG.iter().filter(|o| o.id == e.id).count(), 1);
        }
    }
}
