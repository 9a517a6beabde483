// SCAFFOLD (temporary, replaced by the real class): QueueInfo
namespace App.Buttons;
public class QueueInfo { }
