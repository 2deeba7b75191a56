/*
 * Row giving a nullable path a numeric weight, 1.0 unless set.
 */
#pragma warning disable IDE1006

namespace VallaTix.Database
{
    public class MediaPriorityData
    {
        public int Id { get; set; }
        public string? Path { get; set; }
        public double Weight { get; set; } = 1.0;
    }
}
