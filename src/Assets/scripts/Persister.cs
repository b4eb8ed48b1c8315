/// <summary>
/// One shared instance holds a serial number, a transfer flag and two 30-float RTA arrays.
/// </summary>
public class Persister
{
    public class RTA
    {
        public float[] rtaData = new float[30];
    }

    public static Persister instance = new Persister();

    public string HWSerialNumber = "";
    public bool txInProgress = false;
    public RTA inputRTA = new RTA();
    public RTA outputRTA = new RTA();
}
