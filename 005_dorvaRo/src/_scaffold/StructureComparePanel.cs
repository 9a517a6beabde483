// SCAFFOLD (temporary, replaced by the real class): StructureComparePanel
namespace DorvaRo.UI;
public class StructureComparePanel : System.Windows.Forms.UserControl { }
