using System;
using Obdavex.Controller;

namespace Obdavex
{
    static class Program
    {
        public static ShadowsocksController MainController { get; private set; }

        [STAThread]
        static void Main()
        {
        }
    }
}
