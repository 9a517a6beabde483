// SCAFFOLD (temporary, replaced by the real class): EnvironmentTreeEditor
namespace App.Buttons;
public class EnvironmentTreeEditor : System.Windows.Forms.UserControl { }
