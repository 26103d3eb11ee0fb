namespace PrilaVia
{
    /// <summary>The operations the finish step (service repair and starting the client) runs through.</summary>
    internal interface IMilelixFinishOperations
    {
    }
}
