namespace EmailClient.Model
{
    public enum SearcType
    { Text, Email };
}
