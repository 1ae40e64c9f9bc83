/*
 * AccessControlException is the common base, so one catch of it handles any of the five derived
 * types. Each type has only a parameterless constructor, so none sets its own message or inner
 * exception.
 */
using System;

namespace TorleTor
{
    public class AccessControlException : Exception
    {
        public AccessControlException()
        {
        }

    }
    public class CheckSumError : AccessControlException
    {
        public CheckSumError()
        {
        }
        
    }
    public class InvalidateResult : AccessControlException
    {
        public InvalidateResult()
        {
        }
        
    }
    public class MemoryFullException : AccessControlException
    {
        public MemoryFullException()
        {
        }
        
    }
    public class ParityError : AccessControlException
    {
        public ParityError()
        {
        }
        
    }
    public class UnknownError : AccessControlException
    {
        public UnknownError()
        {
        }
       
    }
}
