namespace PixelStarships
{
    /// <summary>Kind of user (User.UserType); 0 is a user who has not paid.</summary>
    public enum UserType
    {
        /// <summary>
        /// XmlSerializer reads this by name, so the attribute must say UserTypePaying.
        /// </summary>
        UserTypePaying = 1
    }
}
