using DorvaRo.Domain.Entities;

namespace App.ColumnMappingUi;

internal sealed partial class LicenseForm
{
    private async void BtnRequest_Click(object? sender, EventArgs e) => await RequestKeyAsync();

    private async void BtnActivate_Click(object? sender, EventArgs e) => await ActivateManualKeyAsync();
}
