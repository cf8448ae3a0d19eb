namespace ZalvaNex.Installer;

/// <summary>ติดตั้งใหม่ หรืออัพเดททับของเดิม (ดู InstallEngine.DetectMode)</summary>
public enum InstallMode
{
    Fresh,
    Update,
}
