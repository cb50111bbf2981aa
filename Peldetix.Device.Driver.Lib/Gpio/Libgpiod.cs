/*
 * Binds the libgpiod context-less line lookup and wraps it so a GPIO line name resolves to a chip
 * number and line offset.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Peldetix.Device.Driver.Lib.Gpio;

internal static class Libgpiod
{
    private const string Libgpiod2Library = "libgpiod.so.2";

    [DllImport(Libgpiod2Library, CharSet = CharSet.Ansi)]
    [return: MarshalAs(UnmanagedType.U4)]
    internal static extern int gpiod_ctxless_find_line([MarshalAs(UnmanagedType.LPStr)] string lineName, [MarshalAs(UnmanagedType.LPStr)] StringBuilder chipName, [MarshalAs(UnmanagedType.U8)] long chipNameSize, [MarshalAs(UnmanagedType.U4)] out int offset);

    public static bool FindLine(string lineName, out int chipNumber, out int lineNumber)
    {
        try
        {
            const int bufferSize = 32; // MAX_CHIP_NAME_SIZE
            var chipNameBuilder = new StringBuilder(bufferSize);

            var result = gpiod_ctxless_find_line(lineName, chipNameBuilder, bufferSize, out var chipLine);

            // Results of 1 or more mean found, 0 means no line has that name, and below 0 is an
            // error; both failures set chip and line to -1 and return false.
            if (result < 1)
            {
                if (result == 0)
                {
                    Console.WriteLine($"GPIO: pin with name '{lineName}' not found.");
                }
                else
                {
                    Console.WriteLine($"GPIO: error while searching pin with name '{lineName}'. Error {Marshal.GetLastSystemError()}.");
                }

                chipNumber = -1;
                lineNumber = -1;

                return false;
            }

            // The chip name comes back as e.g. "gpiochip3", so removing the prefix leaves 3;
            // int.Parse throws on any other form, and the catch logs and rethrows.
            var chipName = chipNameBuilder.ToString().Replace("gpiochip", string.Empty);

            chipNumber = int.Parse(chipName);
            lineNumber = chipLine;
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"GPIO: Unable to find pin with name '{lineName}'. Error: {ex}");
            throw;
        }
    }
}
