using System;

namespace GardaZo.POD.Testing
{
    /// <summary>
    /// Injects an exception at a point in the code, for tests only.
    /// </summary>
    public class ExceptionSimulator
    {
        private Exception exception_;

        public ExceptionSimulator(Exception exception)
        {
            exception_ = exception;
        }

        /// <summary>
        /// Gets or sets whether Simulate() throws; only tests arm a simulator.
        /// </summary>
        public bool Armed { get; set; }

        /// <summary>
        /// Throws the simulator's exception while it is armed.
        /// </summary>
        public void Simulate()
        {
            if (Armed)
            {
                // The same exception instance is thrown on every armed call, so each throw
                // overwrites its stack trace.
                throw exception_;
            }
        }
    }
}
