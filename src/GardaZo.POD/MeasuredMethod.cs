namespace GardaZo.POD
{
    /// <summary>
    /// A method whose duration is measured by RealTimeClock.MeasureDuration.
    /// </summary>
    /// <param name="context">The context handed to the method.</param>
    public delegate void MeasuredMethod(object context);
}
