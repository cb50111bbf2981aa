// Example: flashes a controller's firmware (.mot) through the flash loader (008), as a caller does.
//   PORT BOARD FILE.mot            e.g. /dev/ttyBOOT0 mATOS_Main 80097-1.03.mot
//   PORT BOARD FOLDER FIRMWARETYPE the newest firmware of that type in FOLDER, e.g. . MATOS_MAIN_RX660
using Peldetix.Device.Driver.Flash;

if (args.Length < 3 || Directory.Exists(args[2]) && args.Length < 4)
{
    Console.Error.WriteLine("usage: PORT BOARD FILE.mot | PORT BOARD FOLDER FIRMWARETYPE");
    return 2;
}

Loader.EventProgress += (_, e) => Console.WriteLine(e.Message ?? $"progress {e.Progress}");

var board = new TargetController(Enum.Parse<TargetController.eTargetBoard>(args[1]));
var file = Directory.Exists(args[2])
    ? Firmware.GetNewestFirmware(args[2], Enum.Parse<FirmwareType>(args[3])).FwFileName
    : args[2];
if (file == null)
{
    Console.Error.WriteLine($"no {args[3]} firmware in {args[2]}");
    return 1;
}

var loader = new Loader(args[0], board, file);
var ok = loader.Programm();
Console.WriteLine(ok ? $"{file} flashed" : $"{file} not flashed");
return ok ? 0 : 1;
