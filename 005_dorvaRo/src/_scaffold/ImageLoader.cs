// SCAFFOLD (temporary, replaced by the real class): ImageLoader
namespace App.ColumnMappingUi;
public class ImageLoader { }
