// SCAFFOLD (temporary, replaced by the real class): SuggestPopup
namespace DorvaRo.UI;
public class SuggestPopup : System.Windows.Forms.Form { }
