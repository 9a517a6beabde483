// SCAFFOLD (temporary, replaced by the real class): IEngineJobApi
namespace JobEngineAdapters;
public interface IEngineJobApi { }
