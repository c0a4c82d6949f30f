/*
 * Builds a window whose text box shows every service log line and device event. The constructor
 * sets up paths and logging, opens the database through API, starts its services, then starts the
 * Broadcast tasks. Closing the form stops them in reverse order. Every callback funnels into
 * ShowLine, which logs the line to file and marshals the display to the UI thread.
 */
using System;
using System.Windows.Forms;

namespace ValtaVex
{
    /// <summary>
    /// 主窗口：启动数据库、MQTT、HTTP、FTP服务和UDP接收，并显示服务日志和设备事件
    /// </summary>
    public class MainForm : BroadcastForm, ILogCallback, IMqttCallback
    {
        private TextBox txtLog;
        private API api;
        private Broadcast broadcast;

        public MainForm()
        {
            Text = "ValtaVex";
            Width = 800;
            Height = 500;
            txtLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            Controls.Add(txtLog);
            // 先创建窗口句柄，服务线程的日志才能通过BeginInvoke显示
            CreateHandle();

            // Trailing path_spliter or '/' characters are stripped from the base directory before
            // it is passed to Constants.Init.
            Constants.Init(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Constants.path_spliter, '/'));
            Util.StartLog();
            // The form serves as both the log callback and the MQTT callback for the API.
            api = new API(this, this);
            // A failed database open is only reported, and the services start anyway.
            if (!api.OpenDb())
            {
                ShowLine("database open error");
            }
            api.StartService();

            broadcast = new Broadcast(this);
            broadcast.StartBroad();
            broadcast.StartCmd();
            broadcast.StartPridalor();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Broadcast tasks stop first, then the services, and the database closes last.
            broadcast.StopBroad();
            broadcast.StopCmd();
            broadcast.StopPridalor();
            api.StopService();
            api.CloseDb();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// 在文本框中追加一行并写入日志，可从任意线程调用
        /// </summary>
        private void ShowLine(string line)
        {
            Util.SaveLog(line);
            // BeginInvoke needs the handle created in the constructor; it queues the append on the
            // UI thread without blocking the caller.
            BeginInvoke(new Action(() => txtLog.AppendText(line + Environment.NewLine)));
        }

        public void OnAddLog(IServer server, string content, string header = "")
        {
            // The header is joined straight onto the content with no separator.
            ShowLine(server.Name + ": " + header + content);
        }

        public void onDeviceConnected(string serial) { ShowLine("device connected: " + serial); }
        public void onDeviceDisconnected(string serial) { ShowLine("device disconnected: " + serial); }
        public void onFaceAction(string serial, int cmd, FaceActionResult result) { ShowLine("face action: " + serial + " " + cmd + " " + result); }
        public void onDataDownloaded(string serial, int traceCount) { ShowLine("data downloaded: " + serial + " " + traceCount); }
        public void onDataUploaded(string serial, int traceCount) { ShowLine("data uploaded: " + serial + " " + traceCount); }
        public void onRecordReceived(string serial, RecordData record) { ShowLine("record: " + serial + " " + Util.ObjectToJson(record)); }
        public void onVerifyError(string serial, UserMemberAdd member) { ShowLine("verify error: " + serial + " " + Util.ObjectToJson(member)); }
        public void onVerifyComplete(string serial) { ShowLine("verify complete: " + serial); }

        public override void OnDeviceFound(DISCONVER_DEV_T dd) { ShowLine("device found: " + Util.ObjectToJson(dd)); }
    }
}
