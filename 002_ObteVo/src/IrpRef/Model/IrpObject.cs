/*
 * A named string value stamped with the date and time it was created.
 */
using System;

namespace ObteVo.IrpRef.Model {
    public class IrpObject {
        public string Name;
        public string Value;
        public DateTime CreationDate;
    }
}
