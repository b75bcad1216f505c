namespace veldevel.Forms.CDRAnalyzer
{
    partial class FrmCDRAnalyzer
    {
    }
}
