/*
 * Keeps the presence fields in static storage shared by the whole process. Every setter and clear
 * method stores its value and then calls DiscordManager.update, which copies all fields into the
 * live presence and sends it, so each change resends the complete presence. Party, secrets and
 * assets change only through their methods, as their properties have no setters.
 */
using DiscordRPC;
using System;


namespace DiscordRPCANELib.Memory
{
    class DiscordMemory
    {
        private static string _details;
        private static string _state;
        private static Party _party;
        private static Secrets _secrets;
        private static Assets _assets;

        /// <summary>
        /// Assigning calls DiscordManager.update at once, so it needs a started client.
        /// </summary>
        public static string details
        {
            get
            {
                return _details;
            }
            set
            {
                _details = value;
                DiscordManager.update();
            }
        }

        public static string state
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
                DiscordManager.update();
            }
        }

        public static Party party
        {
            get
            {
                return _party;
            }
        }

        /// <summary>
        /// Convert.ToInt16 turns a null string into 0 and throws on text that is not a whole number
        /// in Int16 range; for "2" and "4" the party shows size 2 of max 4.
        /// </summary>
        public static void setParty(string ID, string size, string max)
        {
            _party = new Party { ID = ID, Size = Convert.ToInt16(size), Max = Convert.ToInt16(max) };
            DiscordManager.update();
        }

        public static void clearParty()
        {
            _party = null;
            DiscordManager.update();
        }

        public static Secrets secrets
        {
            get
            {
                return _secrets;
            }
        }

        /// <summary>
        /// Each call replaces the whole Secrets object, so a secret passed as null is dropped
        /// rather than kept from before.
        /// </summary>
        public static void setSecrets(string joinSecret = null, string spectateSecret = null)
        {
            Secrets temp = new Secrets();
            if(joinSecret != null)
            {
                temp.JoinSecret = joinSecret;
            }
            if(spectateSecret != null)
            {
                temp.SpectateSecret = spectateSecret;
            }
            _secrets = temp;
            DiscordManager.update();
        }

        public static void clearSecrets()
        {
            _secrets = null;
            DiscordManager.update();
        }

        public static Assets assets
        {
            get
            {
                return _assets;
            }
        }

        /// <summary>
        /// One Assets object holds both images: it is created on first use, then only its
        /// large-image fields change, leaving the small image as it was.
        /// </summary>
        public static void setLargeImage(string key = null, string text = null)
        {
            if (_assets == null)
            {
                _assets = new Assets();
            }
            _assets.LargeImageKey = key;
            _assets.LargeImageText = text;
            DiscordManager.update();
        }

        /// <summary>
        /// Nulls the fields but keeps the Assets object; update runs even when nothing was set.
        /// </summary>
        public static void clearLargeImage()
        {
            if (_assets != null)
            {
                _assets.LargeImageKey = null;
                _assets.LargeImageText = null;
            }
            DiscordManager.update();
        }

        /// <summary>
        /// Mirrors setLargeImage for the small-image fields on the same shared Assets object.
        /// </summary>
        public static void setSmallImage(string key = null, string text = null)
        {
            if(_assets == null)
            {
                _assets = new Assets();
            }
            _assets.SmallImageKey = key;
            _assets.SmallImageText = text;
            DiscordManager.update();
        }

        public static void clearSmallImage()
        {
            if (_assets != null)
            {
                _assets.SmallImageKey = null;
                _assets.SmallImageText = null;
            }
            DiscordManager.update();
        }
    }
}
