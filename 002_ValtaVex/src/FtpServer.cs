using System;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.Extensions.DependencyInjection;

namespace ValtaVex
{
    /// <summary>
    /// FTP server for the device files under Constants.ftp_root (device/, upgrade/, license/).
    /// Devices log in with the configured sys_user and sys_pwd.
    /// </summary>
    public class FtpServer : IServer, IMembershipProvider
    {
        private ServiceProvider services;
        private IFtpServerHost host;
        private bool isStarted = false;

        public override bool IsStarted
        {
            get
            {
                return isStarted;
            }
        }

        public override void Start()
        {
            if (isStarted) return;
            ServiceCollection collection = new ServiceCollection();
            collection.Configure<DotNetFileSystemOptions>(opt => opt.RootPath = Constants.ftp_root);
            collection.Configure<FtpServerOptions>(opt => opt.Port = Constants.ftp_port);
            collection.AddFtpServer(builder => builder.UseDotNetFileSystem());
            collection.AddSingleton<IMembershipProvider>(this);
            services = collection.BuildServiceProvider();
            try
            {
                host = services.GetRequiredService<IFtpServerHost>();
                // Run on the thread pool: Start is called on the UI thread, whose context the library's awaits would block on
                Task.Run(() => host.StartAsync(CancellationToken.None)).Wait();
                // StartAsync does not throw when the port is taken; Ready stays false
                if (services.GetRequiredService<IFtpServer>().Ready)
                {
                    isStarted = true;
                    AddLog("server started");
                    return;
                }
                AddLog(string.Format("server start error : cannot listen on port {0}", Constants.ftp_port));
                Task.Run(() => host.StopAsync(CancellationToken.None)).Wait();
            }
            catch (Exception e)
            {
                AddLog("server start error : " + e.GetBaseException().Message);
            }
            services.Dispose();
        }

        public override void Stop()
        {
            if (isStarted)
            {
                AddLog("server stopped");
                try
                {
                    Task.Run(() => host.StopAsync(CancellationToken.None)).Wait();
                    // The library can throw here while a connection that just closed is still being torn down
                    services.Dispose();
                }
                catch (Exception)
                {
                }
                isStarted = false;
            }
        }

        Task<MemberValidationResult> IMembershipProvider.ValidateUserAsync(string username, string password)
        {
            if (username == Constants.sys_user && password == Constants.sys_pwd)
            {
                AddLog(string.Format("{0} logged in", username));
                ClaimsIdentity identity = new ClaimsIdentity(new Claim[] { new Claim(ClaimsIdentity.DefaultNameClaimType, username) }, "ftp");
                return Task.FromResult(new MemberValidationResult(MemberValidationStatus.AuthenticatedUser, new ClaimsPrincipal(identity)));
            }
            AddLog(string.Format("{0} login refused", username));
            return Task.FromResult(new MemberValidationResult(MemberValidationStatus.InvalidLogin));
        }
    }
}
