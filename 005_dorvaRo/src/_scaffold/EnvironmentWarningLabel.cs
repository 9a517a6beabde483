// SCAFFOLD (temporary, replaced by the real class): EnvironmentWarningLabel
namespace DorvaRo.UI;
public class EnvironmentWarningLabel : System.Windows.Forms.Label { }
