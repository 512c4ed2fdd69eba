/*
 * Runs the dashboard form's message loop on a single-threaded apartment thread.
 */
using System;
using System.Windows.Forms;

namespace GalraTro;

internal static class Program
{
    [STAThread]
    private static void Main() => Application.Run(new DashboardForm());
}
