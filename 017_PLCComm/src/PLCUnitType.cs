/*
 * Plain settings record for one unit: display name, ID, IP address and port.
 */
namespace PLCComm
{
    public class PLCUnitType
    {
        public string Name { get; set; }
        public string ID { get; set; }
        public string IP { get; set; }
        public int Port { get; set; }

        public PLCUnitType()
        {

        }
    }
}
