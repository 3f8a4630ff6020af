/*
 * Throws InvalidOperationException naming the definition type when an authored gameplay ID is
 * null, empty or contains any whitespace; ability, map, encounter and unit definitions each call
 * it before building their runtime values.
 */
using System;

namespace IxlaLix.Tactics.Combat.Authoring
{
    internal static class AuthoredGameplayId
    {
        public static void Validate(string id, string definitionType)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new InvalidOperationException(
                    definitionType + " gameplay ID must be nonempty and contain no whitespace.");
            }

            foreach (char character in id)
            {
                if (char.IsWhiteSpace(character))
                {
                    throw new InvalidOperationException(
                        definitionType + " gameplay ID must contain no whitespace.");
                }
            }
        }
    }
}
