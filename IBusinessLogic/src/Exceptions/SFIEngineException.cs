/*
 * Abstract base for engine exceptions; its protected constructor passes no message or inner
 * exception to Exception.
 */
using System;

namespace IBusinessLogic.Exceptions
{
    public abstract class SFIEngineException : Exception
    {
        protected SFIEngineException()
        {
        }
    }
}
