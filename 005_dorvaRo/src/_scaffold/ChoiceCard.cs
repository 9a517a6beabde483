// SCAFFOLD (temporary, replaced by the real class): ChoiceCard
namespace App.ColumnMappingUi;
public class ChoiceCard : System.Windows.Forms.Control { }
