/*
 * Holds scene names and their asset paths, each path built as compile-time constants from Folder,
 * the name and the .unity extension.
 */
namespace IxlaLix.Tactics.Core
{
    public static class GameScenes
    {
        public const string Folder = "Assets/_Game/Scenes";
        public const string BootName = "00_Boot";
        public const string HomeName = "01_Home";
        public const string BattleName = "10_Battle";
        /// <summary>
        /// For example, BootPath becomes Assets/_Game/Scenes/00_Boot.unity.
        /// </summary>
        public const string BootPath = Folder + "/" + BootName + ".unity";
        public const string HomePath = Folder + "/" + HomeName + ".unity";
        public const string BattlePath = Folder + "/" + BattleName + ".unity";
    }
}
