/*
 * Holds the terminal labels of the primary, secondary and tertiary windings and turns them into a
 * TerminalNames object. Each of the three presets is built fresh on every access, so a caller that
 * edits one does not affect anyone else. TerminalNames is created on first read by joining each
 * side's labels with semicolons, is then cached, and is never serialized.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Peldetix.Device.TransformerTable.Standard;

namespace Peldetix.TestObject.DbModels;

public class NamingScheme
{
    private TerminalNames? _terminalNames;

    public static NamingScheme IecNamingScheme => new()
                                                  {
                                                      Name = LabelingScheme.IEC,
                                                      Primary = ["1U", "1V", "1W", "1N"],
                                                      Secondary = ["2U", "2V", "2W", "2N"],
                                                      Tertiary = ["3U", "3V", "3W", "3N"]
                                                  };

    public static NamingScheme AnsiNamingScheme => new()
                                                   {
                                                       Name = LabelingScheme.ANSI,
                                                       Primary = ["H1", "H2", "H3", "H0"],
                                                       Secondary = ["X1", "X2", "X3", "X0"],
                                                       Tertiary = ["Y1", "Y2", "Y3", "Y0"]
                                                   };

    public static NamingScheme AbcNamingScheme => new()
                                                  {
                                                      Name = LabelingScheme.ABCN,
                                                      Primary = ["A", "B", "C", "N"],
                                                      Secondary = ["a", "b", "c", "n"],
                                                      Tertiary = ["3A", "3B", "3C", "3N"]
                                                  };

    [Required]
    public LabelingScheme Name { get; set; } = LabelingScheme.ANSI;

    [Required]
    public string[] Primary { get; set; } = [];

    [Required]
    public string[] Secondary { get; set; } = [];

    [Required]
    public string[] Tertiary { get; set; } = [];

    public NamingScheme()
    {

    }

    /// <summary>
    /// The label arrays are copied, so editing the copy's arrays leaves the original alone. The
    /// cached TerminalNames is not carried over and is rebuilt on the first read.
    /// </summary>
    public NamingScheme(NamingScheme other)
    {
        Name = other.Name;
        Primary = other.Primary.ToArray();
        Secondary = other.Secondary.ToArray();
        Tertiary = other.Tertiary.ToArray();
    }

    /// <summary>
    /// Because of the cache, changing Primary, Secondary or Tertiary after the first read does not
    /// change the object returned here.
    /// </summary>
    [JsonIgnore]
    public TerminalNames TerminalNames => _terminalNames ?? CreateTerminalNames();

    private TerminalNames CreateTerminalNames()
    {
        // Each side becomes one string; for example, the IEC primary labels give "1U;1V;1W;1N".
        // The result is always named "custom", whatever Name holds.
        var primaryPhases = string.Join(";", Primary);
        var secondaryPhases = string.Join(";", Secondary);
        var tertiaryPhases = string.Join(";", Tertiary);

        _terminalNames = new TerminalNames("custom", [primaryPhases, secondaryPhases, tertiaryPhases]);

        return _terminalNames;
    }
}
