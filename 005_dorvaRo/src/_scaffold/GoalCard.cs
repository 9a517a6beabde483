// SCAFFOLD (temporary, replaced by the real class): GoalCard
namespace App.ColumnMappingUi;
public class GoalCard { }
