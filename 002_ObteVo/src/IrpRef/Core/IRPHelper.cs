/*
 * Extension helpers that make random Base64 tokens, turn capability names into Capability values
 * and rethrow an exception held in a variable.
 */
using ObteVo.IrpRef.Exceptions;
using ObteVo.IrpRef.Model;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace ObteVo.IrpRef.Core {
    public static class IRPHelper {
        /// <summary>
        /// Returns size random bytes as Base64; the default 24 bytes give 32 characters with no
        /// padding.
        /// </summary>
        public static string GenerateSecureRandom(int size = 24) {
            var randomNumber = new byte[size];
            using (var rng = new RNGCryptoServiceProvider()) {
                rng.GetBytes(randomNumber);
                var res = Convert.ToBase64String(randomNumber);
                return res;
            }
        }

        /// <summary>
        /// Names that Enum.TryParse rejects are skipped without notice; the order and any
        /// duplicates of the input are kept.
        /// </summary>
        public static List<Capability> ToCapabilities(this List<string> caps) {
            var capabilities = new List<Capability>();
            caps.ForEach(c => {
                Capability cap;
                if (Enum.TryParse(c, out cap)) {
                    capabilities.Add(cap);
                }
            });
            return capabilities;
        }

        /// <summary>
        /// Throws ex when it is not null and otherwise returns without doing anything.
        /// </summary>
        public static void ThrowIfValid(this SMException ex) {
            if (ex != null) {
                throw ex;
            }
        }
    }
}
