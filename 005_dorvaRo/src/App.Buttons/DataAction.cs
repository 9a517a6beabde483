/*
 * Internal enum listing eight data operations, from migration through loading data.
 */
namespace App.Buttons;

internal enum DataAction
{
	Migrate,
	KeepInSync,
	Compare,
	SendToApi,
	ExportFile,
	GenerateData,
	CloneTable,
	LoadData
}
