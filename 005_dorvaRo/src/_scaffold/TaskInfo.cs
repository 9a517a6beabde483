// SCAFFOLD (temporary, replaced by the real class): TaskInfo
namespace App.Buttons;
public class TaskInfo { }
