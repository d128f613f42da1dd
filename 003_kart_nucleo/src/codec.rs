//! Os codecs compostos de `Nucleo/Codec.cs`: volta, canal, GPS, sessão e traçado.

use crate::wire::{Reader, Res, Writer};

#[derive(Debug, Clone, Copy, PartialEq, Eq)]
pub enum LapKind {
    Out,
    Timed,
    In,
}

#[derive(Debug, Clone, PartialEq)]
pub struct Lap {
    pub number: i64,
    pub start: f64,
    pub end: f64,
    pub kind: LapKind,
}

#[derive(Debug, Clone, PartialEq, Default)]
pub struct Channel {
    pub id: String,
    pub name: String,
    pub unit: String,
    pub times: Vec<f64>,
    pub values: Vec<f64>,
    pub stepped: bool,
}

/// As colunas do GPS, todas do mesmo tamanho.
#[derive(Debug, Clone, PartialEq, Default)]
pub struct Gps {
    pub t: Vec<f64>,
    pub lat: Vec<f64>,
    pub lon: Vec<f64>,
    pub speed: Vec<f64>,
    pub altitude: Vec<f64>,
    pub satellites: Vec<f64>,
    pub pos_accuracy: Vec<f64>,
    pub speed_accuracy: Vec<f64>,
    pub course: Vec<Option<f64>>,
}

impl Gps {
    pub fn len(&self) -> usize {
        self.t.len()
    }
    pub fn is_empty(&self) -> bool {
        self.t.is_empty()
    }
}

#[derive(Debug, Clone, PartialEq, Default)]
pub struct Session {
    pub driver: String,
    pub track: String,
    pub vehicle: String,
    pub championship: String,
    pub date: String,
    pub time: String,
    pub laps: Vec<Lap>,
    pub channels: Vec<Channel>,
    pub gps: Gps,
}

#[derive(Debug, Clone, PartialEq)]
pub struct Trace {
    pub lap: Lap,
    pub distance: Vec<f64>,
    pub time: Vec<f64>,
    pub x: Vec<f64>,
    pub y: Vec<f64>,
}

pub fn write_lap(w: &mut Writer, l: &Lap) {
    w.i64(l.number);
    w.f64(l.start);
    w.f64(l.end);
    w.u8(match l.kind {
        LapKind::Out => 0,
        LapKind::Timed => 1,
        LapKind::In => 2,
    });
}

pub fn read_lap(r: &mut Reader) -> Res<Lap> {
    Ok(Lap {
        number: r.i64()?,
        start: r.f64()?,
        end: r.f64()?,
        kind: match r.u8()? {
            0 => LapKind::Out,
            2 => LapKind::In,
            _ => LapKind::Timed,
        },
    })
}

pub fn write_laps(w: &mut Writer, v: &[Lap]) {
    w.count(v.len());
    v.iter().for_each(|l| write_lap(w, l));
}

pub fn read_laps(r: &mut Reader) -> Res<Vec<Lap>> {
    r.list(read_lap)
}

pub fn write_channel(w: &mut Writer, c: &Channel) {
    w.str(&c.id);
    w.str(&c.name);
    w.str(&c.unit);
    w.f64s(&c.times);
    w.f64s(&c.values);
    w.bool(c.stepped);
}

pub fn read_channel(r: &mut Reader) -> Res<Channel> {
    Ok(Channel {
        id: r.str()?,
        name: r.str()?,
        unit: r.str()?,
        times: r.f64s()?,
        values: r.f64s()?,
        stepped: r.bool()?,
    })
}

pub fn write_channels(w: &mut Writer, v: &[Channel]) {
    w.count(v.len());
    v.iter().for_each(|c| write_channel(w, c));
}

pub fn read_channels(r: &mut Reader) -> Res<Vec<Channel>> {
    r.list(read_channel)
}

pub fn write_gps(w: &mut Writer, g: &Gps) {
    w.count(g.len());
    for col in [&g.t, &g.lat, &g.lon, &g.speed, &g.altitude, &g.satellites, &g.pos_accuracy, &g.speed_accuracy] {
        w.f64s(col);
    }
    w.opt_f64s(&g.course);
}

pub fn read_gps(r: &mut Reader) -> Res<Gps> {
    let n = r.count()?;
    let g = Gps {
        t: r.f64s()?,
        lat: r.f64s()?,
        lon: r.f64s()?,
        speed: r.f64s()?,
        altitude: r.f64s()?,
        satellites: r.f64s()?,
        pos_accuracy: r.f64s()?,
        speed_accuracy: r.f64s()?,
        course: r.opt_f64s()?,
    };
    let cols = [&g.t, &g.lat, &g.lon, &g.speed, &g.altitude, &g.satellites, &g.pos_accuracy, &g.speed_accuracy];
    if cols.iter().any(|c| c.len() != n) || g.course.len() != n {
        return Err(crate::wire::Fault::malformed());
    }
    Ok(g)
}

pub fn write_session(w: &mut Writer, s: &Session) {
    for t in [&s.driver, &s.track, &s.vehicle, &s.championship, &s.date, &s.time] {
        w.str(t);
    }
    write_laps(w, &s.laps);
    write_channels(w, &s.channels);
    write_gps(w, &s.gps);
}

pub fn read_session(r: &mut Reader) -> Res<Session> {
    Ok(Session {
        driver: r.str()?,
        track: r.str()?,
        vehicle: r.str()?,
        championship: r.str()?,
        date: r.str()?,
        time: r.str()?,
        laps: read_laps(r)?,
        channels: read_channels(r)?,
        gps: read_gps(r)?,
    })
}

pub fn write_trace(w: &mut Writer, t: &Trace) {
    write_lap(w, &t.lap);
    for col in [&t.distance, &t.time, &t.x, &t.y] {
        w.f64s(col);
    }
}

pub fn read_trace(r: &mut Reader) -> Res<Trace> {
    Ok(Trace { lap: read_lap(r)?, distance: r.f64s()?, time: r.f64s()?, x: r.f64s()?, y: r.f64s()? })
}

pub fn write_traces(w: &mut Writer, v: &[Trace]) {
    w.count(v.len());
    v.iter().for_each(|t| write_trace(w, t));
}

pub fn read_traces(r: &mut Reader) -> Res<Vec<Trace>> {
    r.list(read_trace)
}
