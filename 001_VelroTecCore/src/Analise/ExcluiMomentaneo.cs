namespace VelroTec.Core.Analise;
