/*
 * Defines an identifier type whose unnamed instances get sequential default names from a counter
 * shared by the whole class.
 */
using System;

namespace com.garravan.Client.Licensing {
    class SgLockIdentifier : SystemIdentifier {
        public SgLockIdentifier() {
            // The first auto-named instance becomes SgLockIdentifier1, the next SgLockIdentifier2.
            m_name = "SgLockIdentifier" + m_SgLockIdentifierId;
            m_SgLockIdentifierId++;
        }

        public SgLockIdentifier(string value) {
            m_name = "SgLockIdentifier" + m_SgLockIdentifierId;
            m_SgLockIdentifierId++;
            m_value = value;
        }

        /// <summary>
        /// Constructors taking an explicit name leave the counter untouched, so named instances
        /// never use up a number.
        /// </summary>
        public SgLockIdentifier(string name, string value) : base(name, value) { }

        public SgLockIdentifier(string name, string value, string hash) : base(name, value, hash, "SgLockIdentifier") { }

        public override string Type {
            get { return "SgLockIdentifier"; }
        }

        protected static int m_SgLockIdentifierId = 1;
    }
}
