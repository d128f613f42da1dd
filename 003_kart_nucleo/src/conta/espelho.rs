//! O espelho do admin (ops 148–151): uma cópia, só para ler, do que uma conta guarda na nuvem.
//! `rpc/admin_espelho {conta}` responde `{linhas: [...], arquivos: [{nome, tamanho, sha256, url}]}`;
//! as linhas entram no banco da pasta do espelho, os arquivos descem por links assinados.

use super::json::{obj, parse, s, J};
use super::{fail, BAD_RESPONSE};
use crate::banco::{self, Rec};
use crate::wire::{Fault, Reader, Res, Writer};
use std::collections::BTreeMap;
use std::path::Path;

fn reply(text: &str) -> Res<J> {
    parse(text).filter(|j| j.get("linhas").is_some()).ok_or_else(|| fail(BAD_RESPONSE, "resposta do espelho ilegível"))
}

pub fn call(op: u32, r: &mut Reader, w: &mut Writer) -> Res<()> {
    match op {
        // EspelhoPedido: a RPC e o corpo que pedem a cópia de uma conta.
        148 => {
            let account = r.str()?;
            w.str("admin_espelho");
            w.str(&obj(&[("conta", s(&account))]).text());
        }
        // EspelhoAplicar: as linhas no banco do espelho, como vieram (nada fica para enviar).
        149 => {
            let (bank, text) = (r.str()?, r.str()?);
            let mut by: BTreeMap<String, Vec<Rec>> = BTreeMap::new();
            for x in reply(&text)?.arr("linhas") {
                let (Some(c), Some(id)) = (x.str("colecao"), x.str("id")) else { continue };
                let time = x.num("em").unwrap_or(0.0) as i64;
                let rec = Rec { id: id.into(), json: x.str("json").map(str::to_string), order: x.num("ordem"), time, pending: false };
                by.entry(c.to_string()).or_default().push(rec);
            }
            let mut n = 0;
            for (c, recs) in by {
                n += banco::apply(&bank, &c, recs)?;
            }
            w.count(n);
        }
        // EspelhoFaltando: os arquivos que ainda não estão na pasta (nome, link, sha-256).
        150 => {
            let (root, text) = (r.str()?, r.str()?);
            let j = reply(&text)?;
            let missing: Vec<(&str, &str, &str)> = j
                .arr("arquivos")
                .iter()
                .filter_map(|f| Some((f.str("nome")?, f.str("url")?, f.str("sha256").unwrap_or(""))))
                .filter(|(n, _, _)| super::ciclo::inside(Path::new(&root), n).is_some_and(|p| !p.exists()))
                .collect();
            w.count(missing.len());
            for (n, u, h) in missing {
                w.str(n);
                w.str(u);
                w.str(h);
            }
        }
        // EspelhoGravar: grava um arquivo baixado, só se o sha-256 confere e o nome fica na pasta.
        151 => {
            let (root, rel, data, sha) = (r.str()?, r.str()?, r.data()?, r.str()?);
            let path = super::ciclo::inside(Path::new(&root), &rel).ok_or_else(|| fail(BAD_RESPONSE, "nome de arquivo inválido"))?;
            if !sha.is_empty() && crate::sha256::hex(data) != sha {
                return Err(fail(BAD_RESPONSE, format!("{} chegou diferente do que a nuvem guarda", rel)));
            }
            super::ciclo::write_file(&path, data).map_err(|e| fail(BAD_RESPONSE, format!("{}: {}", rel, e)))?;
        }
        _ => return Err(Fault::unknown(op)),
    }
    Ok(())
}
