namespace Utilities;

internal class AppConfig
{
    private static readonly AppConfig _single_instance_ = new();
    public static AppConfig GetInstance()
    { return _single_instance_; }
    private string? m_sConfigFile;
    private IniFile? m_cIniFile;

    public AppConfig()
    {
    }

    public void Initialize(string sConfigFile)
    {
        m_sConfigFile = sConfigFile;
        m_cIniFile = new IniFile(m_sConfigFile);
    }

    public string GetLanguageLocale()
    {
        return m_cIniFile!.Read("product", "locale", "zh-CN");
    }

    public string GetProduct()
    {
        return m_cIniFile!.Read("product", "name", "EvsaVik");
    }

    public string GetMsp()
    {
        return m_cIniFile!.Read("product", "msp", "eservicesds");
    }

    public string GetChannel()
    {
        return m_cIniFile!.Read("product", "channel", "hp");
    }

    public string GetVersion()
    {
        return m_cIniFile!.Read("product", "version", "5.0.0.1");
    }

    public string GetAutoRegisterUrl()
    {
        return m_cIniFile!.Read("urls", "register", "https://ms5.evsavik.example/user");
    }

    public string GetLoginUrl()
    {
        return m_cIniFile!.Read("urls", "login", "https://ms5.evsavik.example/userLogin");
    }

    public string GetLogoutUrl()
    {
        return m_cIniFile!.Read("urls", "logout", "https://ms5.evsavik.example/index");
    }

    public string GetCopyAccountUrl()
    {
        return m_cIniFile!.Read("urls", "copyAccount", "https://ms5.evsavik.example/copyAccount");
    }

    public string GetRefreshTokenUrl()
    {
        return m_cIniFile!.Read("urls", "refreshToken", "https://ms5.evsavik.example/refresh");
    }

    public string GetUploadFileUrl()
    {
        return m_cIniFile!.Read("urls", "uploadFile", "https://ms5.evsavik.example/index/chat/doUploadFile");
    }

    public string GetCmdToolUrl()
    {
        return m_cIniFile!.Read("urls", "cmdTool", "https://ms5.evsavik.example/tools");
    }

    public string GetUploadInstallTimeUrl()
    {
        return m_cIniFile!.Read("urls", "install", "https://ms5.evsavik.example/updateWinTime");
    }

    public string GetTeamViewerUrl()
    {
        return m_cIniFile!.Read("urls", "tv", "https://downloads.evsavik.example/uploads/QS.exe");
    }

    public string GetUpdateLocationUrl()
    {
        return m_cIniFile!.Read("urls", "updateLocation", "https://ms5.evsavik.example/locate");
    }

    public string GetQueryPushMessageUrl()
    {
        return m_cIniFile!.Read("urls", "qpm", "https://ms5.evsavik.example/push");
    }

    public string GetReportPushMessageUrl()
    {
        return m_cIniFile!.Read("urls", "rpm", "https://ms5.evsavik.example/report/push");
    }

    public string GetReportClickMessageUrl()
    {
        return m_cIniFile!.Read("urls", "rcm", "https://ms5.evsavik.example/report/click");
    }

    public string GetBindUrl()
    {
        return m_cIniFile!.Read("urls", "bind", "https://ms5.evsavik.example/bind");
    }

    public string GetAdClickUrl()
    {
        return m_cIniFile!.Read("urls", "adclick", "https://ms5.evsavik.example/click");
    }

    public string GetUpdateUrl()
    {
        return m_cIniFile!.Read("urls", "update", "https://ms5.evsavik.example/update");
    }

    public string GetCheckUpdateUrl()
    {
        return m_cIniFile!.Read("urls", "checkUpdate", "https://ms5.evsavik.example/directUpdate");
    }

    public string GetChatRecordUrl()
    {
        return m_cIniFile!.Read("urls", "chatRecord", "https://ms5.evsavik.example/index/chat/history");
    }

    public int GetTokenLife()
    {
        return m_cIniFile!.Read("token", "life", 43200);
    }

    public int GetWorkDelay()
    {
        return m_cIniFile!.Read("work", "delay", 5);
    }

    public int GetWorkPeriod()
    {
        return m_cIniFile!.Read("work", "period", 300);
    }

    public string GetUserNamePrefix()
    {
        return m_cIniFile!.Read("user", "namePrefix", "HP_");
    }

    public bool IsPrivacyProtectionEnabled()
    {
        string? a = m_cIniFile!.Read("pp", "enabled", "1").ToLower();
        if ("1" == a || "true" == a)
            return true;
        else
            return false;
    }

    public bool IsEulaEnabled()
    {
        string? a = m_cIniFile!.Read("eula", "enabled", "1").ToLower();
        if ("1" == a || "true" == a)
            return true;
        else
            return false;
    }

    public bool IsSNSupported()
    {
        string? a = m_cIniFile!.Read("SN", "supported", "1").ToLower();
        if ("1" == a || "true" == a)
            return true;
        else
            return false;
    }

    public string GetUpdateFromVersion()
    {
        return m_cIniFile!.Read("update", "from", "").ToLower();
    }

    public bool IsMouseServiceSupported()
    {
        string? a = m_cIniFile!.Read("mouse", "supported", "0").ToLower();
        if ("1" == a || "true" == a)
            return true;
        else
            return false;
    }

    public bool ModelxPN()
    {
        string? a = m_cIniFile!.Read("PN", "model", "0").ToLower();
        if ("1" == a || "true" == a)
            return true;
        else
            return false;
    }

    public int GetStartupType()
    {
        return m_cIniFile!.Read("startup", "main", 0);
    }

    public bool IsCellularSupported()
    { 
        string? a = m_cIniFile!.Read("cellular", "supported", "0").ToLower();
        if ("1" == a || "true" == a)
            return true;
        else
            return false; 
    }
}
