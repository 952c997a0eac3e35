/*
 * Two named search options, All and Email, valued 0 and 1.
 */
namespace EmailClient.Model
{
    public enum SearcType
    { All, Email };
}
