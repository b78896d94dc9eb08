namespace IxdaTo.Broker;

public class Class1
{

}
