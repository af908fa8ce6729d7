namespace Aldator.Client
{
    public class BootstrapGateway
    {
        public string Host { get; set; }
        public ushort ManagementPort { get; set; }
        public ushort ServerPort { get; set; }
        public ushort SecureManagementPort { get; set; }
        public ushort SecureServerPort { get; set; }
    }
}
