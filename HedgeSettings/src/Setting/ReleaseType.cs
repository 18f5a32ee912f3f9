/*
 * Reports a fixed release stage held in a field, as the enum itself or its name; it never touches
 * the registry and refuses writes.
 */
using HedgeSettings.Interfaces;
using System;

namespace HedgeSettings.Setting
{
    internal class ReleaseType : SpecificSettingBase
    {
        #region Properties
        /// <summary>
        /// Starts as RELEASE, and no member here assigns it.
        /// </summary>
        private ReleaseTypeEnum m_ReleaseType = ReleaseTypeEnum.RELEASE;
        #endregion

        public override T GetValue<T>()
        {
            if(typeof(T).Equals(typeof(ReleaseTypeEnum)))
            {
                return (T)Convert.ChangeType(m_ReleaseType, typeof(T));
            }
            else if(typeof(T).Equals(typeof(string)))
            {
                string retValue = null;

                // Each defined member maps to its own name, e.g. BETA gives "BETA"; only an
                // undefined numeric value reaches default.
                switch( m_ReleaseType)
                {
                    case ReleaseTypeEnum.ALPHA:
                    case ReleaseTypeEnum.BETA:
                    case ReleaseTypeEnum.RELEASE:
                        retValue = m_ReleaseType.ToString();
                        break;
                    default:
                        // This throws, so a null retValue is never converted and returned.
                        ThrowNotSupportedException();
                        break;
                }
                return (T)Convert.ChangeType(retValue, typeof(T));
            }
            // Any T other than the enum or string, such as int, ends here.
            throw new NotSupportedException(string.Format("This setting does not support type: {0}", typeof(T)));
        
        }

        private void ThrowNotSupportedException()
        {
            throw new NotSupportedException(string.Format("This setting does not support ReleaseTypeEnum: {0}", m_ReleaseType));
        }

        public override void SetValue<T>(T newValue)
        {
            // Writes are refused; the stage comes only from the field initializer.
            throw new NotImplementedException("This type can only be set hard coded");
        }
    }
}
