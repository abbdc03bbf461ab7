/*
 * Pairs a sequence of channels with one channel held separately as the root.
 */
using System.Collections.Generic;

namespace DordeVio.Integration.Objects
{
    public class GetChannelsResult
    {
        public IEnumerable<ChannelDto> Channels { get; set; }
        public ChannelDto RootChannel { get; set; }
    }
}
