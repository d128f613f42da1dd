using System;

namespace VelroTec.Core.Dash
{
    /// <summary>
    /// Destino do diagnóstico: sem <see cref="Sink"/> ligado, nada é escrito.
    /// Registra o que a máquina viu (scan, trocas de rede, sessões).
    /// </summary>
    public static class DashLog
    {
        /// <summary>
        /// Called synchronously on the thread of each Write call. A null value drops every line.
        /// </summary>
        public static Action<string>? Sink { get; set; }
        public static void Write(string line) => Sink?.Invoke(line);
    }
}
