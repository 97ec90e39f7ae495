namespace SMCServerLoader
{
    // Events RenbetixTelnet raises to the form.
    public delegate void DisplayMsgHandler(string strMsg);
    public delegate void ProgressBarHandler();
    public delegate void WaitRestartHandler();

    // The controller's Linux platform, as GetLinuxPlatformType tells it from the telnet banner.
    public enum LinuxPlatformType
    {
        XilinxOriginal,
        PetaLinux2014,
        PetaLinux2015,
        PetaLinux2018
    }
}
