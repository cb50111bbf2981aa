/*
 * Turns terminal configuration strings made of digits, letters and one dash into readable terminal
 * names through TerminalNames. Both sides of the dash can be swapped, either unconditionally or
 * depending on the phase, before the names are built.
 */
using Peldetix.Device.TransformerTable.Standard;

namespace Peldetix.MeasurementMethod;

using Transformer = Device.TransformerTable.Transformer;

public static class TerminalNameExtensions
{
    /// <summary>
    /// A null or empty config gives "-". Each character is mapped on its own: '0' to '3' go to
    /// GetTermName with wsH and the character itself, '-' stays, 'n', 'a', 'b' and 'c' go to
    /// GetTermName with wsX and 48 to 51 in that order, and any other character is dropped.
    /// </summary>
    public static string GetRelaisDescription(this TerminalNames terminalNames, string terminalConfig,
        Transformer.WS wsH,
        Transformer.WS wsX = Transformer.WS.Secondary)
    {
        if (string.IsNullOrEmpty(terminalConfig))
        {
            return "-";
        }

        // A null separator joins with nothing between parts, and null entries add nothing.
        var result = string.Join(null, terminalConfig.Select(character => character switch
        {
            '0' or '1' or '2' or '3' => terminalNames.GetTermName(wsH, character),
            '-' => "-",
            'n' => terminalNames.GetTermName(wsX, 48),
            'a' => terminalNames.GetTermName(wsX, 49),
            'b' => terminalNames.GetTermName(wsX, 50),
            'c' => terminalNames.GetTermName(wsX, 51),
            _ => null
        }));

        // Removes dashes left at either end, for example when one side consisted only of dropped
        // characters.
        return result.Trim('-');
    }

    /// <summary>
    /// Applies the phase-dependent swap first, then builds the names.
    /// </summary>
    public static string GetNormalizedRelaisDescription(this TerminalNames terminalNames, string phase,
        string terminalConfig, Transformer.WS wsH,
        Transformer.WS wsX = Transformer.WS.Secondary)
    {
        var normalizedTerminalConfig = GetNormalizedTerminalConfig(phase, terminalConfig);
        return GetRelaisDescription(terminalNames, normalizedTerminalConfig, wsH, wsX);
    }

    /// <summary>
    /// Always swaps the two sides before building the names.
    /// </summary>
    public static string GetInvertedRelaisDescription(this TerminalNames terminalNames, string terminalConfig,
        Transformer.WS wsH,
        Transformer.WS wsX = Transformer.WS.Secondary)
    {
        var invertedTerminalConfig = GetInvertedTerminalConfig(terminalConfig);
        return GetRelaisDescription(terminalNames, invertedTerminalConfig, wsH, wsX);
    }

    /// <summary>
    /// Leaves the config unchanged when the config or phase is empty or the config does not split
    /// into exactly two parts. A side counts as single when its first character is a digit.
    /// </summary>
    private static string GetNormalizedTerminalConfig(string phase, string terminalConfig)
    {
        if (string.IsNullOrEmpty(terminalConfig))
        {
            return terminalConfig;
        }
        
        if (string.IsNullOrEmpty(phase))
        {
            return terminalConfig;
        }
        
        var parts = terminalConfig.Split('-');
        if (parts.Length != 2)
        {
            return terminalConfig;
        }
        
        var isSingleHigh = char.IsDigit(parts[0][0]);
        var isSingleLow = char.IsDigit(parts[1][0]);
        bool isInverted;
        if (isSingleHigh)
        {
            if (isSingleLow)
            {
                // Both sides are digits: swap when the first is "0" or the second contains the
                // phase digit. With phase B, "1-2" becomes "2-1".
                isInverted = parts[0] == "0" ||
                             // Phase A und 1 oder Phase B und 2 oder Phase C und 3
                             phase == "A" && parts[1].Contains('1') ||
                             phase == "B" && parts[1].Contains('2') ||
                             phase == "C" && parts[1].Contains('3');
            }
            else
            {
                isInverted = false;
            }
        }
        else
        {
            if (isSingleLow)
            {
                // Digit only on the low side: always swap, so the digit side comes first.
                isInverted = true;
            }
            else
            {
                // Both sides are letters: swap when the first is "n" or the second contains the
                // phase letter. With phase A, "b-a" becomes "a-b".
                isInverted = parts[0] == "n" ||
                             // Phase A und a oder Phase B und b oder Phase C und c
                             phase == "A" && parts[1].Contains('a') ||
                             phase == "B" && parts[1].Contains('b') ||
                             phase == "C" && parts[1].Contains('c');
            }
        }

        if (!isInverted)
        {
            return terminalConfig;
        }

        return GetInvertedTerminalConfig(terminalConfig);
    }

    /// <summary>
    /// "1-n" becomes "n-1". A null or empty string, or one without exactly one dash, is returned as
    /// is.
    /// </summary>
    private static string GetInvertedTerminalConfig(string terminalConfig)
    {
        if (string.IsNullOrEmpty(terminalConfig))
        {
            return terminalConfig;
        }
        
        var parts = terminalConfig.Split('-');
        if (parts.Length != 2)
        {
            return terminalConfig;
        }

        return parts[1] + "-" + parts[0];
    }
}
