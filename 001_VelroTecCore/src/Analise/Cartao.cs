/*
 * Defines the card kinds an analysis can show and the sides where a card can be dropped.
 */
using System.Text.Json;
using VelroTec.Core.Formato;

namespace VelroTec.Core.Analise;

public enum CardKind { Chart, Map, Video, Splits }

public enum DropSide { Above, Below, Left, Right, Center }
