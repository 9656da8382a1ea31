/*
 * Holds the application title that the main window and message boxes show.
 */
using System.Windows;

namespace Meltazo
{
    public partial class App : Application
    {
        public static string AppTitle = "Meltazo";
    }
}
