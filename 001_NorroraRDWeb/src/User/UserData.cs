namespace Norrora.RDWeb.User
{
    /// <summary>
    /// User Data consists of NorroraUserName, which is unique to user and email - which might be empty in some conditions
    /// </summary>
    public class UserData
    {
        public string NorroraUsername { get; internal set; }
        public string Email { get; internal set; }
        public string SID { get; internal set; }

        /// <summary>
        /// Null inputs become empty strings, so consumers never see null properties.
        /// </summary>
        public UserData(string norroraUsername, string email, string SID)
        {
            this.NorroraUsername = norroraUsername ?? "";
            this.Email = email ?? "";
            this.SID = SID ?? "";
        }
    }
}
