// SCAFFOLD (temporary, replaced by the real class): QueueAdminState
namespace App.ColumnMappingUi;
public class QueueAdminState { }
