/*
 * Defines the string tokens that processes exchange. They fall into groups: command and argument
 * markers, control lines for the IOI message protocol, a progress marker and error codes. Because
 * IOI matches control lines by exact text, none of these tokens should appear as an ordinary
 * message line.
 */
namespace TalreTec.CodeEnchanter.Common
{
    public static class CommonStrings
    {
        public const string CodeEnchanterVersion = "1.1.2";
        public const string AutoInputManagerVersion = "1.0";
		
	    public const string ArgumentSeperator = "|@_my@_|";
		
		/// <summary>
		/// IOI.Write ends each message with this line and IOI.Read stops on it. MYReader also
		/// returns it when interrupted, so a pending Read finishes.
		/// </summary>
		public const string IOI_End = "my_ce_ioi_end"; // Inter-Process-Communication
		/// <summary>
		/// IOI.Read sends this line back after each chunk, and IOI.Write waits for it. Read also
		/// strips any copies of it from the text it returns.
		/// </summary>
		public const string IOI_HandShake = "my_ce_ioi_hs";
		/// <summary>
		/// Stands in for Environment.NewLine inside a message, so each chunk stays a single line.
		/// IOI.Read turns it back into newlines.
		/// </summary>
		public const string IOI_Newline = "my_ce_ioi_nl";
		/// <summary>
		/// When IOI.Read receives this as a line, it expects two nested messages, a log level and
		/// then the log text, and logs them locally.
		/// </summary>
		public const string LogStart = "my_ce_ls";
		
		public const string SynchronizeOptions = "my_ce_sync_opt";
		public const string Terminate = "my_ce_ter";
		public const string InitializeArgument = "my_ce_init";
		public const string SolutionArgument = "my_ce_sol";
		public const string EnchantArgument = "my_ce_ench";
		public const string EndEnchantString = "my_ce_end";
		public const string EnchantIterate = "my_ce_it";
		
        public const string ProgressGettingsolutionDetails = "my_ce_prog_get_sol";

        #region Error Strings

        public const string ErrorArgument = "my_ce_err_arg";
        public const string ErrorArgument2 = "my_ce_err_arg2";
        public const string ErrorCompileFail = "my_ce_err_comp";
        public const string ErrorMSWorkspace = "my_ce_err_msw";
        public const string ErrorGettingEnchanters = "my_ce_err_get_ench";
        public const string ErrorSerializingEnchanters = "my_ce_err_ser_ench";
        public const string ErrorGettingSolutionDetails = "my_ce_err_get_sol";
        public const string ErrorSerializingSolutionDetails = "my_ce_err_ser_sol";
        public const string ErrorCreatingManager = "my_ce_err_cre_mngr";
        public const string ErrorCreatingEnchanter = "my_ce_err_cre_ench";
        public const string ErrorReadingInput = "my_ce_err_read_inp";
        public const string ErrorDeserializingDocument = "my_ce_err_dser_doc";
        public const string ErrorEnchantingDocument = "my_ce_err_ench_doc";
        public const string ErrorWritingDocument = "my_ce_err_wr_doc";
        /// <summary>
        /// MYWriter logs this when a line is larger than the shared block and has to be cut short.
        /// </summary>
        public const string ErrorIOIBufferOverflow = "my_ce_err_ioi_bo";
        public const string ErrorStartingDotNet = "my_ce_err_strt_dnet";

        #endregion
    }
}
