// SCAFFOLD (temporary, replaced by the real class): u
namespace App.Buttons;
public class u { }
