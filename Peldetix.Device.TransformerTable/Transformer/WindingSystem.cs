/*
 * Maps a WS value to a German or English long or short display name by indexing the arrays with
 * the numeric WS value. The one-argument overloads use the Culture property, which falls back to
 * the current culture on each call until a culture is set.
 */
using System.Globalization;

namespace Peldetix.Device.TransformerTable.Transformer
{
    public class WindingSystem
    {
        
      
        private static CultureInfo _culture;
        public static CultureInfo Culture
        {
            get { return _culture??CultureInfo.CurrentCulture; }
            set { _culture = value; }
        }

static public string[] WS_LongNames_de ={"No","Primär","Sekundär","Tertiär","4."};
static public string[] WS_LongNames_en ={"No","Primary","Secondary","Tertiary","4th"};        
static public string[] WS_ShrtNames_de ={"No","Pri","Sek","Ter","4. "};
static public string[] WS_ShrtNames_en ={"No","Pri","Sec","Ter","4th"};        


public static string GetWSLongName(WS ws)
{
return GetWSLongName(ws,Culture );   
}

public static string GetWSLongName(WS ws, System.Globalization.CultureInfo culture)
{
string[] WS_LongNames = WS_LongNames_en;
// Only a culture whose Name is exactly de selects German; every other culture, region-specific
// ones included, gets English.
if(culture.Name=="de")
{
WS_LongNames = WS_LongNames_de;
}
if ((int)ws < WS_LongNames.Length)
{
return WS_LongNames[(int) ws];
}
else
{
// Values past the end of the array fall back to the enum member's name.
return ws.ToString();
}
}

public static string GetWSShortName( WS ws)
{
return GetWSShortName(ws,Culture );   
}


public static string GetWSShortName( WS ws, System.Globalization.CultureInfo culture)
{
    
string[] WS_ShrtNames = WS_ShrtNames_en;
if(culture.Name=="de")
{
WS_ShrtNames = WS_ShrtNames_de;
}

if ((int)ws < WS_ShrtNames.Length)
{
return WS_ShrtNames[(int) ws];
}
else
{
// Here the fallback is cut to the name's first three characters to match the short names.
return ws.ToString().Substring(0,3);
}
}
        
    }
}
