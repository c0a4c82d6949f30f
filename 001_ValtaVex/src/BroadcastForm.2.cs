using System.Net.Sockets;

namespace ValtaVex
{
    //回调
    public delegate void ShowMessageBox(string msg, string caption);
}
