namespace QuasaVik.Core.Combat
{
    /// <summary>
    /// Per-player edge detector for the armed sprint hit. The first tick entering sprint ARMS; the attack consumes the arm. Releasing and resprinting re-arms.
    /// </summary>
    public struct SprintHitTracker
    {
        bool _wasSprinting;
        bool _armed;

        public bool Armed => _armed;

        /// <summary>Fold one server tick's sprint state. Edge-detected so releasing and resprinting RE-ARMS.</summary>
        public void OnTick(bool sprinting)
        {
            // Arms only on the rising edge; holding sprint across many ticks after the arm is
            // consumed does not re-arm.
            if (sprinting && !_wasSprinting)
            {
                _armed = true;
            }
            // Recorded even when sprint is released, so the next press is seen as a new edge.
            _wasSprinting = sprinting;
        }

        /// <summary>Consumes the arm if it is set and the player is still sprinting.</summary>
        public bool TryConsume(bool sprinting)
        {
            // A release between the arm and the attack forfeits the hit but leaves the arm set
            // until a later consume while sprinting.
            if (!sprinting || !_armed)
            {
                return false;
            }
            _armed = false;
            return true;
        }

        public void Reset()
        {
            _wasSprinting = false;
            _armed = false;
        }
    }
}
