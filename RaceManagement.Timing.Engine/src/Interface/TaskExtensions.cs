/*
 * Adapts the Socket Begin/End asynchronous pattern to Tasks. ConnectTaskAsync lets FromAsync start
 * the connect, while the receive and send helpers call BeginReceive or BeginSend themselves and
 * wrap the returned IAsyncResult, so the I/O is already under way when the task comes back. The
 * send helper reports its SocketError through the out parameter at the moment the send starts.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace RaceManagement.Timing.Engine.Interface
{
    public static class TaskExtensions
    {
        public static Task ConnectTaskAsync(this Socket socket, IPAddress address, int port)
        {
            return Task.Factory.FromAsync<IPAddress, int>(socket.BeginConnect, socket.EndConnect, address, port, null);
        }

        public static Task<int> BeginReceiveTask(this Socket socket, byte[] buffer, int offset, int size,
            SocketFlags flags)
        {
            Task<int> readTask = new TaskFactory<int>().FromAsync(
                socket.BeginReceive(buffer, offset, size, flags, null, socket), socket.EndReceive);
            return readTask;
        }

        public static Task<int> BeginSendTask(this Socket socket, byte[] buffer, int offset, int size,
            SocketFlags flags, out SocketError errorCode)
        {
            Task<int> writeTask = new TaskFactory<int>().FromAsync(
                socket.BeginSend(buffer, offset, size, flags, out errorCode, null, socket), socket.EndSend);
            return writeTask;
        }
    }
}
