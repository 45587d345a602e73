/*
 * Holds two static, process-wide flags; instances carry no state.
 */
namespace IPISKrypt {
    class DebugManager {

        public static bool EncryptCydeliaData { get; set; }
        public static bool EncryptIplosData { get; set; }

        public DebugManager() { }
    }
}
