/*
 * Holds one snapshot of live acquisition state: configuration, motor data, statistics, acquisition
 * state, a finished flag and the index from which new results apply.
 */
using System;
using System.IO.Ports;
using System.Runtime;

namespace Peldetix.Device.Driver.DrabeDex.DRM
{
    public class DRM_LiveValues
    {
        public DRM_Config Config;
        public DRM_Imotor Imotor;
        public int IdxLastResult;    //Index, ab dem neue Results aktiv sind
        public DRM_Stats Stats;
        public bool Finished;

        public AccquitionState AccqState;
        
        public DRM_LiveValues()
        {
        }
    }
}
