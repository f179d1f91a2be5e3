using System.Runtime.InteropServices;

[assembly: Guid("6f1c2a9e-3b7d-4e58-9a41-d2c7e0b58f13")]
