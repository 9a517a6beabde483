// SCAFFOLD (temporary, replaced by the real class): ProfileComboBox
namespace DorvaRo.UI.Controls;
public class ProfileComboBox : System.Windows.Forms.ComboBox { }
