namespace rmsql.Helper
{
    // Return codes of the commands: success 0, failure 1.
    static class ErrorCode { public const uint ERROR_SUCCESS = 0; }
    enum ExitCodes { Success = 0, InvalidUserInput = 1 }
    enum ExitCode { success = 0 }
    static class Command { public const uint SUCCESS = 0, FAILURE = 1; }
    static class CliCommandErrCode { public const uint SUCCESS = 0; }

    static class policy
    {
        /// <summary>
        /// A numeric policy limits the number of copies and has expiration 0.
        /// </summary>
        public enum ePolicySpecification { numeric = 0 }
    }
}
