/*
 * Loads the app licence from the per-app folder for "Example" and prints its SKU and status. It
 * then shows a menu until an option with IsCancel is chosen. Reload sends a licence to the server
 * and prints the HTTP status, Memory prints the memory metrics, and GPUs offers the detected GPUs
 * for multi-selection and prints the details of each pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belsarel.VI.App.Common.CliComponents.Components;
using Belsarel.VI.Core.Diagnosis;
using Belsarel.VI.Core.Diagnosis.Vram;
using Belsarel.VI.Core.Licensing;

LicenseManager.LoadFile(LicenseManager.GetLicenseDirectoryPath("Example"), LicenseManager.AppLicenseFileName, LicenseManager.AppLicenseFileName2);
Console.WriteLine("SKU: " + LicenseManager.SKU + ", Status: " + LicenseManager.Status);

var reload = new SelectionOption("Reload the licence against the server");
var memory = new SelectionOption("Memory");
var gpus = new SelectionOption("GPUs");
var menu = new List<SelectionOption> { reload, memory, gpus, new SelectionOption("Quit", true) };

SelectionOption choice;
while (!(choice = Selection.DisplayMenu(menu)).IsCancel)
{
    if (choice == reload)
    {
        // Sends a new License object with default values.
        var response = await LicenseManager.Reload(new License());
        // Prints the numeric code next to its name, for example "403 Forbidden".
        Console.WriteLine("Licence server answered " + (int)response.StatusCode + " " + response.StatusCode);
    }
    else if (choice == memory)
    {
        var metrics = SystemInformation.GetMemoryMetrics();
        Console.WriteLine("Memory (MB): total " + metrics.Total + ", used " + metrics.Used + ", free " + metrics.Free);
    }
    else
    {
        var options = new List<MultiSelectionOption> { new MultiSelectionOption("All GPUs", null, true) };
        // Adds one option per GPU, each carrying its GpuInformation as Value, which the loop below
        // casts back.
        options.AddRange(NvidiaSmiUtil.GetGpuInformations().Select(gpu => new MultiSelectionOption(gpu.Name, gpu)));
        foreach (var picked in MultiSelection.DisplayMenu(options, indentSize: 2))
        {
            var gpu = (GpuInformation)picked.Value;
            Console.WriteLine("GPU " + gpu.Index + ": " + gpu.Name + ", driver " + gpu.DriverVersion + ", " + gpu.TotalMemoryGb + " GB, " + gpu.UUID);
        }
    }
}
