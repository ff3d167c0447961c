/*
 * Applies Windows Forms settings, then runs the player window until it closes.
 */
using System;

namespace DallaLia.Win;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        System.Windows.Forms.Application.Run(new PlayerForm());
    }
}
