namespace ObteVo.Views
{
    /// <summary>
    /// Steps of the setup flow, declared in the order they run.
    /// </summary>
    enum State
    {
        INIT_IRP,       //step 1, for IRP configurations
        AUTHENTICATE,   //step 2, for FEE OTP
        VALIDATE_CERTS_AND_INSTALL, //step 3. validate keys and individually install them silently        
        /// <summary>
        /// Backup is offered only for a valid key archive. Otherwise the flow installs and closes.
        /// </summary>
        NON_RECOVERABLE_PROCEED, //Warning that certain keys cannot be recovered. To proceed ony bkp only if (Valid-KeyArchive), otherwise go to install and close
        BACKUP_AND_INSTALL,  //device bkp-backup using pfx and install once all passwords are available
        CLOSE //destroy activity
    }
}
