//! O referencial métrico local de `Telemetry.Xy`: metros a leste e ao norte de uma origem.

pub const METERS_PER_DEGREE: f64 = 111_320.0;

/// (x, y) em metros do ponto (lat, lon) em relação à origem (lat0, lon0).
pub fn xy(lat: f64, lon: f64, lat0: f64, lon0: f64) -> (f64, f64) {
    ((lon - lon0) * METERS_PER_DEGREE * (lat0.to_radians()).cos(), (lat - lat0) * METERS_PER_DEGREE)
}

/// O inverso de [`xy`]: (lat, lon) do ponto (x, y) em metros.
pub fn lat_lon(x: f64, y: f64, lat0: f64, lon0: f64) -> (f64, f64) {
    (lat0 + y / METERS_PER_DEGREE, lon0 + x / (METERS_PER_DEGREE * lat0.to_radians().cos()))
}
