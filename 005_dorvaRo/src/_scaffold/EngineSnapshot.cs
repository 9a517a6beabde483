// SCAFFOLD (temporary, replaced by the real class): EngineSnapshot
namespace JobEngineAdapters;
public class EngineSnapshot { }
