// The example: it plays the stock client's part for the add-in and no more.
// It opens a plain main window, starts the add-in on its UI thread and runs the message loop.
using System;
using System.Windows.Forms;
using BRITEZA.DBY.AddIns;

namespace Example
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Form main = new Form();
            main.Text = "Stock client (example)";
            main.Load += (sender, e) => new InstantMessageThread().LoadInstantMessage();
            Application.Run(main);
        }
    }
}
