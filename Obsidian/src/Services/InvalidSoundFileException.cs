/*
 * Wraps any exception in one carrying the UserMessages.InvalidSoundFileMessages text and the
 * IUserMessageException marker. SoundPlayerService.Play throws it for any failure.
 */
namespace Obsidian.Services
{
    using Resources;
    using System;


    #region using

    #endregion

    public  class InvalidSoundFileException : Exception,
                                              IUserMessageException
    {
        #region Ctor

        public InvalidSoundFileException(Exception exception)
            : base(UserMessages.InvalidSoundFileMessages, exception) { }

        #endregion
    }
    
    
}
