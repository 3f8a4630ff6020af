namespace IxlaLix.Tactics.Progression
{
    /// <summary>
    /// Elemental identity of a character.
    /// </summary>
    public enum CharacterElement
    {
        /// <summary>
        /// CharacterDefinition rejects any numeric value not named here.
        /// </summary>
        Fire = 0,
        Water = 1,
        Wind = 2,
        Light = 3,
        Dark = 4,
    }
}
