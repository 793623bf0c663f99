/*
 * One row of the DataPortTester's value list: a channel of a unit with its latest value.
 */
namespace CloudExport.Toolbox.Models
{
    /// <summary>
    /// Every field can change after creation, and each setter raises PropertyChanged so the list
    /// updates the row in place.
    /// </summary>
    public class UnitData : NotifyBase
    {
        private string unitName;
        private string unitUId;
        private string channelUId;
        private string channelName;
        private string channelUnit;
        private float value;

        /// <summary>
        /// Fields are set directly rather than through SetField, so construction raises no events.
        /// </summary>
        public UnitData(string unitName, string unitUId, string channelUId, string channelName, string channelUnit, float value)
        {
            this.unitName = unitName;
            this.unitUId = unitUId;
            this.channelUId = channelUId;
            this.channelName = channelName;
            this.channelUnit = channelUnit;
            this.value = value;
        }

        public string UnitName { get => unitName; set => SetField(ref unitName, value); }
        public string UnitUId { get => unitUId; set => SetField(ref unitUId, value); }
        public string ChannelUId { get => channelUId; set => SetField(ref channelUId, value); }
        public string ChannelName { get => channelName; set => SetField(ref channelName, value); }
        public string ChannelUnit { get => channelUnit; set => SetField(ref channelUnit, value); }
        /// <summary>
        /// The setter's value parameter shadows the field, so this.value is the ref target.
        /// </summary>
        public float Value { get => value; set => SetField(ref this.value, value); }
    }
}
