// SCAFFOLD (temporary, replaced by the real class): IQueueAdminView
namespace App.ColumnMappingUi;
public interface IQueueAdminView { }
