namespace VelroTec.App.Paginas;

public sealed partial class AnalysisPage
{
}
