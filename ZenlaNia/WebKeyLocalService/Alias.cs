namespace ZenlaNia.WebKeyLocalService
{
    /// <summary>
    /// A person whose enrolled finger matched in an alias search.
    /// </summary>
    public class Alias
    {
        public Alias(string personID, int score, bool isActive)
        {
            PersonID = personID;
            Score = score;
            IsActive = isActive;
        }

        public string PersonID { get; }
        public int Score { get; }
        public bool IsActive { get; }
    }
}
