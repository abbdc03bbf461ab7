namespace DordeVio.MeldeviaServices.Objects
{
    /// <summary>
    /// Content type of a channel; carried in ChannelDto.ContentTypes, no member is read here.
    /// </summary>
    public class ContentTypeDto
    {
    }
}
