namespace VelneLio.ClientLib
{
    /// <summary>
    /// How the password of a protected upload reaches the receivers; sent as its int value.
    /// </summary>
    public enum PasswordMode
    {
        SendInOneMail
    }
}
