// SCAFFOLD (temporary, replaced by the real class): ExportPanel
namespace DorvaRo.UI;
public class ExportPanel : System.Windows.Forms.UserControl { }
