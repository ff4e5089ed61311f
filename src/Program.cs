using System;

namespace Obdavex
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
        }
    }
}
