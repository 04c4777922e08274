/*
 * Holds one dialog action: a label, the callback to run, and a primary flag that defaults to
 * false.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Yktk3Launcher
{
    public class DialogAction
    {
        public string Label;
        public Action Run;
        public bool Primary;

        public DialogAction(string label, Action run, bool primary = false)
        {
            Label = label;
            Run = run;
            Primary = primary;
        }
    }
}
