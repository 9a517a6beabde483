// SCAFFOLD (temporary, replaced by the real class): RunStatus
namespace DorvaRo.UI.Controls;
public class RunStatus { }
