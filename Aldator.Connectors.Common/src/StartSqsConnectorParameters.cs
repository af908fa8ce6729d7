namespace Aldator.Connectors.Common
{
    /// <summary>
    /// Parameters for starting an Amazon Simple Queue Service (SQS) messaging connector with the CLI.
    /// </summary>
    public static class StartSqsConnectorParameters
    {
        /// <summary>
        /// The Aws Access Key.
        /// </summary>
        public static class AwsAccessKey
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "AWS Access key";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "The AWS access key with IAM credentials for programatic access to the Simple Queue Service Queue.";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "aws_access_key";
        }

        /// <summary>
        /// The Aws Private Key.
        /// </summary>
        public static class AwsPrivateKey
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "AWS Private Key";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "The AWS private key for the access key that has IAM credentials for programatic access to the Simple Queue Service Queue.";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "aws_private_key";
        }

        /// <summary>
        /// The AWS Queue Region.
        /// </summary>
        public static class AwsQueueRegion
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "AWS Queue Region";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "The AWS region the Simple Queue Service Queue is running in.";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "aws_queue_region";
        }

        /// <summary>
        /// The Queue URL.
        /// </summary>
        public static class AwsQueueUrl
        {
            /// <summary>
            /// parameter op
            /// </summary>
            public const string DisplayName = "AWS Queue URL";
            /// <summary>
            /// parameter description
            /// </summary>
            public const string Description = "The AWS Queue URL of the Simple Queue Service Queue.";
            /// <summary>
            /// parameter CLI name
            /// </summary>
            public const string CliOptionName = "aws_queue_url";
        }
    }
}
