/*
 * Accepts TCP clients for the sync service and hands each one to SyncConnection.Request. Start
 * opens a listener on every local interface at the configured port and begins an asynchronous
 * accept chain. Each completed accept starts the next one while IsRunning is true. Stop clears
 * IsRunning before stopping the listener, so the pending callback ends the chain.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace FileSyncServer.Service
{
    /// <summary>
    /// 同步服务
    /// </summary>
    public class SyncServer
    {
        #region 服务器自身属性和方法

        /// <summary>
        /// 监听对象
        /// </summary>
        private TcpListener _Listener = null;

        /// <summary>
        /// 回调方法对象
        /// </summary>
        private AsyncCallback _OnAcceptTcpClientCallBack;

        /// <summary>
        /// 获取一个值，表示是否正在运行
        /// </summary>
        public bool IsRunning { get; set; }

        /// <summary>
        /// 初始化同步服务
        /// </summary>
        public SyncServer()
        {
            _OnAcceptTcpClientCallBack = new AsyncCallback(OnAcceptTcpClient);
        }

        /// <summary>
        /// 开启服务
        /// </summary>
        public bool Start()
        {
            if (!IsRunning)
            {
                try
                {
                    _Listener = new TcpListener(IPAddress.Any, ServiceConfig.Instance.ServerPort);
                    // int.MaxValue requests the largest queue of pending connections the system
                    // allows.
                    _Listener.Start(int.MaxValue);
                    // The listener is passed as the async state, so the callback keeps working
                    // with it after Stop clears _Listener.
                    _Listener.BeginAcceptTcpClient(_OnAcceptTcpClientCallBack, _Listener);

                    IsRunning = true;
                }
                catch
                {
                    // A bind or listen failure leaves IsRunning false, so Start returns false and
                    // can be called again.
                    if (_Listener != null) _Listener = null;
                }
            }

            return IsRunning;
        }

        /// <summary>
        /// 停止服务
        /// </summary>
        public void Stop()
        {
            if (IsRunning)
            {
                IsRunning = false;

                if (_Listener != null)
                {
                    _Listener.Stop();
                    _Listener = null;
                }
            }
        }

        /// <summary>
        /// 客户端接受处理
        /// </summary>
        /// <param name="result"></param>
        void OnAcceptTcpClient(IAsyncResult result)
        {
            TcpListener listener = (TcpListener)result.AsyncState;

            if (listener != null && IsRunning)
            {
                try
                {
                    // If Stop ran first, the IsRunning check above has already ended the chain.
                    // ObjectDisposedException covers a listener stopped in between, and the
                    // finally block then finds IsRunning false. Any other accept error is ignored,
                    // and listening continues.
                    TcpClient client = listener.EndAcceptTcpClient(result);
                    if (client != null && client.Connected)
                    {
                        SyncConnection.Request(this, client);
                    }
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch
                {
                }
                finally
                {
                    // 继续监听
                    if (IsRunning)
                        listener.BeginAcceptTcpClient(_OnAcceptTcpClientCallBack, listener);
                }
            }
        }

        #endregion
    }
}
