namespace BravaTia.Shared.Public
{
    /// <summary>
    /// The char stored in ILicenseServerBase.IsTriad: Convert.ToChar(IsTriad.True) is '1'.
    /// </summary>
    public enum IsTriad
    {
        False = '0',
        True = '1'
    }
}
