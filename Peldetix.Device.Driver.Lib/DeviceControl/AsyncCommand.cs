/*
 * Queues command strings and runs them through a callback given at construction, first in first
 * out; each ExecCommand call dequeues and runs at most one, so the caller sets the pace.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldetix.Device.Driver.Lib.DeviceControl;

public class AsyncCommand
{
    private readonly Queue<string> CmdQueue;
    private readonly Action<string> ExecFunc;

    public AsyncCommand(Action<string> Exec)
    {
        CmdQueue = new Queue<string>();
        ExecFunc = Exec;
    }


    public void NewCmd(string s)
    {
        if (string.IsNullOrEmpty(s)) return;
        CmdQueue.Enqueue(s);
    }


    public void ExecCommand()
    {
        if (CmdQueue.Count > 0)
            ExecFunc(CmdQueue.Dequeue());
    }


    public override string ToString()
    {
        if (CmdQueue.Any())
        {
            return CmdQueue.Peek() ?? "";
        }
        return "Empty";
    }
}
