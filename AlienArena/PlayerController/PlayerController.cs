// WinUI and AlienIK import this namespace; nothing in it is used yet.
namespace PlayerController
{
}
