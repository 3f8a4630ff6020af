namespace IxlaLix.Tactics.Progression
{
    /// <summary>
    /// Combat family of a character.
    /// </summary>
    public enum CharacterFamily
    {
        /// <summary>
        /// CharacterDefinition rejects any numeric value not named here.
        /// </summary>
        Warrior = 0,
        Archer = 1,
        Mage = 2,
        Healer = 3,
    }
}
