/*
 * Wraps any exception in one whose message is the resource text
 * UserMessages.FailedToLoadSolutionFileMessage. It keeps the caught exception as InnerException
 * and carries the IUserMessageException marker interface.
 */
namespace Obsidian.Services
{
    using Resources;
    using System;
    
    
    #region using

    #endregion

    public class FailedToLoadSolutionFileException : Exception,
                                                     IUserMessageException
    {
        #region Ctor

        public FailedToLoadSolutionFileException(Exception ex)
            : base(UserMessages.FailedToLoadSolutionFileMessage, ex) { }

        #endregion
    }
    
    
}
