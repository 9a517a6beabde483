// SCAFFOLD (temporary, replaced by the real class): J
namespace App.ColumnMappingUi;
public class J { }
