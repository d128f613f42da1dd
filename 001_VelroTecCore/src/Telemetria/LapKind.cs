/*
 * Classifies a lap as out lap, timed lap or in lap.
 */
using System.Diagnostics.CodeAnalysis;

namespace VelroTec.Core.Telemetria;

public enum LapKind { Out, Timed, In }
