// SCAFFOLD (temporary, replaced by the real class): SyncPanel
namespace DorvaRo.UI;
public class SyncPanel : System.Windows.Forms.UserControl { }
