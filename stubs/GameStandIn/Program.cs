// Stand-in: oyunun kendisi yerine geçen en küçük program (Play işi için). Yalnız başladığını ve
// hangi klasörde çalıştığını gösterir.
using System;
using System.Windows.Forms;

namespace LordOfSeaLauncher.Stubs
{
    /// <summary>Oyun exe'si yerine geçen stand-in.</summary>
    public static class GameStandIn
    {
        [STAThread]
        public static void Main()
        {
            MessageBox.Show("Oyun başladı.\nÇalışma klasörü: " + Environment.CurrentDirectory, "Lord of Sea");
        }
    }
}
