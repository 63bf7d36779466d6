// Substituto do integrador: carrega o plug-in como o integrador carrega os seus e chama uma operacao.
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace integrador
{
    public static class Program
    {
        public static void Main(string[] args)
        {
        }
    }
}
