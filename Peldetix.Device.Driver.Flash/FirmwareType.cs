/*
 * Enumerates eleven firmware variants with explicit values 0 to 10, so stored or transmitted
 * numbers keep their meaning if members are reordered.
 */
using System.Resources;


namespace Peldetix.Device.Driver.Flash
{
    public enum FirmwareType
    {
        CAPO_OOC_RX210 = 0,
        CAPO_OOC_RX660 = 1,
        CAPO_MAIN_RX210 = 2,
        CAPO_MAIN_RX660 = 3,
        CTT1_RX210 = 4,
        CTT1_RX660 = 5,
        MATOS_MAIN_RX210 = 6,
        MATOS_MAIN_RX660 = 7,
        MATOS_TR_RX210 = 8,
        MATOS_TR_RX660 = 9,
        TR4_RX660 = 10
        

        

    }

 
}
