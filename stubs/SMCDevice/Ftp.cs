// The stand-in's FTP server on 127.0.0.1:21 over its root folder, with the served
// FubarDev.FtpServer: anonymous with any password, and root / PASSWORD_PLACEHOLDER.
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.AccountManagement.Anonymous;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.Extensions.DependencyInjection;

namespace SMCDevice
{
    public class Ftp : IMembershipProvider
    {
        public static void Start()
        {
            ServiceCollection oServices = new ServiceCollection();
            oServices.Configure<DotNetFileSystemOptions>(opt => opt.RootPath = Program.strRoot);
            oServices.AddFtpServer(builder => builder.UseDotNetFileSystem().EnableAnonymousAuthentication().UseSingleRoot());
            oServices.AddSingleton<IAnonymousPasswordValidator, NoValidation>();
            oServices.AddSingleton<IMembershipProvider, Ftp>();
            oServices.Configure<FtpServerOptions>(opt =>
            {
                opt.ServerAddress = Program.strDeviceIP;
                opt.Port = 21;
            });
            oServices.BuildServiceProvider().GetRequiredService<IFtpServerHost>().StartAsync(CancellationToken.None).Wait();
        }

        public Task<MemberValidationResult> ValidateUserAsync(string strUser, string strPassword)
        {
            if ("root" == strUser && "PASSWORD_PLACEHOLDER" == strPassword)
            {
                ClaimsIdentity oIdentity = new ClaimsIdentity("custom");
                oIdentity.AddClaim(new Claim(ClaimTypes.Name, strUser));
                return Task.FromResult(new MemberValidationResult(MemberValidationStatus.AuthenticatedUser, new ClaimsPrincipal(oIdentity)));
            }
            return Task.FromResult(new MemberValidationResult(MemberValidationStatus.InvalidLogin));
        }
    }
}
