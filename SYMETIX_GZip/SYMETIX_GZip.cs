using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Compression;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Formats.Nrbf;
using System.Security.Cryptography;

 
/// <summary>
/// Classe qui contient des fonctions de compression par Gzip
/// </summary>
/// <remarks></remarks>
public class SYMETIX_GZip
{

    /// <summary>
    /// Compress un fichier en Gzip
    /// </summary>
    /// <param name="NomFichierACompresser"></param>
    /// <param name="NomFichierCompresse"></param>
    public static void FileCompress(string NomFichierACompresser, string NomFichierCompresse) {
        GZipStream oGZipStream = null;
        FileStream oInFile = null;
        FileStream oOutStream = null;
        byte[] buffer = null;

        oInFile = new FileStream(NomFichierACompresser, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Convert.ToInt32 throws an OverflowException for files over Int32.MaxValue bytes.
        buffer = new byte[Convert.ToInt32(oInFile.Length)];
        oInFile.Read(buffer, 0, buffer.Length);
        oInFile.Close();

        // CreateNew throws an IOException if the destination exists, unlike BytesToGzFile, which
        // overwrites.
        oOutStream = new FileStream(NomFichierCompresse, FileMode.CreateNew, FileAccess.Write, FileShare.Read);

        oGZipStream = new GZipStream(oOutStream, CompressionMode.Compress);
        oGZipStream.Write(buffer, 0, buffer.Length);
        // The gzip stream is closed before the file so that its final block and footer are written
        // into the file while it is still open.
        if ( oGZipStream != null ) { oGZipStream.Close(); }
        if ( oOutStream != null ) { oOutStream.Close(); }
    }

    /// <summary>
    /// Décompresss un fichier GZip 
    /// </summary>
    /// <param name="sArchiveFile"></param>
    /// <param name="sDecompressedFile"></param>
    /// <remarks></remarks>
    public static void FileDecompress(string sArchiveFile, string sDecompressedFile) {
        GZipStream oGZipStream = null;
        FileStream oInFile = null;
        FileStream oOutStream = null;
        byte[] bytesDecompressed = null;
        int nbBytesDecompressed = 0;

        try {
            oInFile = new FileStream(sArchiveFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            oGZipStream = new GZipStream(oInFile, CompressionMode.Decompress);

            // For example, a 1,000-byte archive gets a 20,001-byte buffer. The +1 keeps the size
            // above zero for an empty file, and the buffer still grows if the data expands more
            // than 20 times.
            bytesDecompressed = new byte[Math.Min(new FileInfo(sArchiveFile).Length * 20 + 1, Array.MaxLength)]; // On met comme taille de tableau temporaire, 20 fois le fichier d'origine (ce qui doit être énormément), dans la limite d'un tableau
            nbBytesDecompressed = ReadAllBytesFromStream(oGZipStream, ref bytesDecompressed);

            // The output file is only created after decompression succeeded, and CreateNew throws
            // if it already exists.
            oOutStream = new FileStream(sDecompressedFile, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            oOutStream.Write(bytesDecompressed, 0, nbBytesDecompressed);
        } finally {
            if ( oInFile != null ) { oInFile.Close(); }
            if ( oGZipStream != null ) { oGZipStream.Close(); }
            if ( oOutStream != null ) { oOutStream.Close(); }
        }
    }

    /// <summary>
    /// Sauvegarde une chaîne de caractère dans un fichier GZ
    /// </summary>
    /// <param name="pStr"></param>
    /// <param name="pDestinationFile"></param>
    /// <param name="EncryptPassword"></param>
    /// <remarks></remarks>
    public static void StrToGzFile(string pStr, string pDestinationFile, string EncryptPassword="") {
        // UTF-16 bytes. GzFileToStr decodes with the same encoding, so the two must stay matched.
        BytesToGzFile(new UnicodeEncoding().GetBytes(pStr), pDestinationFile, EncryptPassword);
    }

    /// <summary>
    /// Sauvegarde un tableau de byte dans un fichier GZ
    /// </summary>
    /// <param name="pBytes"></param>
    /// <param name="pDestinationFile"></param>
    /// <remarks></remarks>
    public static void BytesToGzFile(byte[] pBytes, string pDestinationFile, string EncryptPassword="") {

        Encoding Encoder = Encoding.GetEncoding("ISO-8859-1");
        byte[] abData = pBytes;
        GZipStream oGZip = null;

        if ( string.IsNullOrEmpty(EncryptPassword) ) {

            FileStream oOutStream = null;
            // Sauvegarde le fichier GZ
            oOutStream = new FileStream(pDestinationFile, FileMode.Create, FileAccess.Write, FileShare.Read);
            oGZip = new GZipStream(oOutStream, CompressionMode.Compress);

            oGZip.Write(abData, 0, abData.Length);

            if ( oGZip != null )
                oGZip.Close();
            if ( oOutStream != null )
                oOutStream.Close();

        } else {

            // On compresse d'abord
            string sKey = SYMETIX_ClassLib.Objets.MD5("<KEY_PREFIX>" + EncryptPassword + "<KEY_SUFFIX>", false);

            byte[] KeyArray = null;
            // The same all-zero IV is used when decrypting in GzFileToBytes, so both sides have to
            // change together.
            byte[] IVBytes = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            MemoryStream memStream = new MemoryStream();
            oGZip = new GZipStream(memStream, CompressionMode.Compress);
            oGZip.Write(abData, 0, abData.Length);
            oGZip.Flush();
            // The gzip stream must be closed before ToArray so the footer is in memStream. ToArray
            // still works on a closed MemoryStream.
            oGZip.Close();

            // On deffinit les variables
            abData = memStream.ToArray();
            // The key bytes here come from ISO-8859-1, while WriteToGz and ReadFromGz use UTF-8. A
            // file must be read back by the method of the same pair, and the resulting length must
            // be one TripleDES accepts or CreateEncryptor throws.
            KeyArray = Encoder.GetBytes(sKey);

            // On chiffre ensuite
            ICryptoTransform cryptTransform = new TripleDESCryptoServiceProvider().CreateEncryptor(KeyArray, IVBytes);
            FileStream fsEncrypted = new FileStream(pDestinationFile, FileMode.Create, FileAccess.Write, FileShare.Read);
            CryptoStream csEncrypt = new CryptoStream(fsEncrypted, cryptTransform, CryptoStreamMode.Write);
            // On écrit le tableau dans le fichier chiffré
            csEncrypt.Write(abData, 0, abData.Length);
            // Writes the last padded block and must come before fsEncrypted is closed, or the file
            // ends short.
            csEncrypt.FlushFinalBlock();
            // Fermeture des flux
            fsEncrypted.Close();
            csEncrypt.Close();
            memStream.Close();



        }
    }

    /// <summary>
    /// Récupère un tableau de byte à partir d'un fichier GZ
    /// </summary>
    /// <param name="pSourceFile"></param>
    /// <returns></returns>
    /// <remarks></remarks>
    public static byte[] GzFileToBytes(string pSourceFile, string DecryptPassword = "") {
        GZipStream oGZip = null;
        FileStream oInFile = null;
        byte[] bytesDecompressed = null;

        // Encoder en ISO-8859-1
        System.Text.Encoding Encoder = System.Text.Encoding.GetEncoding("ISO-8859-1");

        try {
            if ( string.IsNullOrEmpty(DecryptPassword) ) {
                 
                oInFile = new FileStream(pSourceFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                oGZip = new GZipStream(oInFile, CompressionMode.Decompress);

                bytesDecompressed = new byte[Math.Min(new FileInfo(pSourceFile).Length * 20 + 1, Array.MaxLength)]; // On met comme taille de tableau temporaire, 20 fois le fichier d'origine (ce qui doit être énormément), dans la limite d'un tableau
                ReadAllBytesFromStream(oGZip, ref bytesDecompressed);
                if ( oInFile != null )
                    oInFile.Close();
                if ( oGZip != null )
                    oGZip.Close();

                return bytesDecompressed;


            } else { // Décryptage...

                // On décrypte...
                string sKey = SYMETIX_ClassLib.Objets.MD5("<KEY_PREFIX>" + DecryptPassword + "<KEY_SUFFIX>", false);

                byte[] KeyArray = null;
                byte[] abData = null;
                byte[] StreamDecompress = null;

                byte[] IVBytes = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

                //Now we get the key
                KeyArray = Encoder.GetBytes(sKey);

                // On lit le fichier chiffré
                oInFile = new FileStream(pSourceFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The array is one byte longer than the file, and only Length - 1 bytes are passed
                // to the decryptor below, which is exactly the file content.
                abData = new byte[oInFile.Length + 1];
                // On charge le fichier zippé dans un tableau
                oInFile.Read(abData, 0, (int)oInFile.Length);

                // On décrypte le fichier
                ICryptoTransform cryptTransform = new TripleDESCryptoServiceProvider().CreateDecryptor(KeyArray, IVBytes);

                // On charge le résultat déchiffré dans un MemoryStream
                MemoryStream msDecrypt = new MemoryStream();
                CryptoStream cs = new CryptoStream(msDecrypt, cryptTransform, CryptoStreamMode.Write);
                // Exactly the file length is written. FlushFinalBlock then strips the padding and
                // throws a CryptographicException if the password is wrong or the file was not
                // written encrypted.
                cs.Write(abData, 0, abData.Length - 1);
                cs.FlushFinalBlock();

                // On décompresse le fichier
                msDecrypt.Position = 0;
                oGZip = new GZipStream(msDecrypt, CompressionMode.Decompress);
                // The initial size does not matter, because ReadAllBytesFromStream grows the
                // buffer to at least 4096 bytes.
                abData = new byte[2];
                ReadAllBytesFromStream(oGZip, ref abData);

                // Fermeture des flux
                cs.Close();
                oGZip.Close();

                if ( oInFile != null )
                    oInFile.Close();

                return abData;
            }

        } catch ( Exception ex ) {
            if ( oInFile != null )
                oInFile.Close();
            if ( oGZip != null )
                oGZip.Close();
            // Rethrows with the original stack after the streams opened so far are closed.
            throw;
        }
    }

    /// <summary>
    /// Retourn le contenu d'un fichier GZ en chaine de caractère
    /// </summary>
    /// <param name="pSourceFile"></param>
    /// <returns></returns>
    /// <remarks></remarks>
    public static string GzFileToStr(string pSourceFile, string DecryptPassword="") {
        // Decodes as UTF-16, matching StrToGzFile.
        return new UnicodeEncoding().GetString(GzFileToBytes(pSourceFile, DecryptPassword));
    }

    /// <summary>
    /// Copie le contenu du flux gzip passé en paramètre dans un tableau
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="buffer"></param>
    /// <remarks></remarks>
    static internal int ReadAllBytesFromStream(GZipStream stream, ref byte[] buffer) {
        //Use this method is used to read all bytes from a stream.
        int offset = 0;
        int totalCount = 0;
        int bytesRead = 0;
        const int blockSize = 4096;

        // A Read of blockSize bytes at offset 0 needs at least blockSize bytes of room, so a small
        // starting buffer, such as the 2-byte one in GzFileToBytes, is first grown to 4096.
        if ( buffer.Length < blockSize ) {
            Array.Resize(ref buffer, blockSize);
        }

        while ( true ) {
            bytesRead = stream.Read(buffer, offset, blockSize);
            if ( bytesRead == 0 )
                break;
            offset += bytesRead;
            totalCount += bytesRead;
            // Keeps the rule that offset + blockSize never exceeds buffer.Length before each Read.
            // Doubling is enough because offset never exceeds the old length and the old length is
            // at least blockSize.
            if ( buffer.Length < offset + blockSize ) {
                Array.Resize(ref buffer, 2 * buffer.Length);
            }
        }
        // Trims to the exact number of bytes read, so callers that return the buffer itself give
        // back only decompressed data. An empty stream yields an empty array.
        Array.Resize(ref buffer, totalCount);
        return totalCount;
    }

}




/// <summary>
/// Classe qui contient des fonctions de compression multi fichiers en Gzip
/// Permet l'ajout de plusieurs fichiers dans un seul et même GZ
/// </summary>
/// <remarks></remarks>
public class SYMETIX_GZipMultiFiles {
    /// <summary>
    /// structure du fichier compressé
    /// </summary>
    /// <remarks></remarks>
    [Serializable]
    public struct File {
        public string FileName;
        public byte[] Data;
    }

    /// <summary>
    /// liste des fichiers compressés
    /// </summary>
    /// <remarks></remarks>
    public List<File> Files = new List<File>();
    /// <summary>
    /// chemin virtuel de l'archive
    /// </summary>
    /// <remarks></remarks>
    public string BasePath = "";

    /// <summary>
    /// Ajoute un fichier dans l'archive GZ
    /// </summary>
    /// <param name="pFileName"></param>
    /// <remarks></remarks>
    public void AddFile(string pFileName) {
        FileStream oInFile = null;
        File oFile;
        string sFileName = null;
        string sFilePath = null;

        //Définition de la structure du fichier
        if ( pFileName.StartsWith(BasePath) ) {
            sFileName = pFileName.Substring(BasePath.Length);
            sFilePath = pFileName;
        } else {
            sFileName = pFileName;
            sFilePath = BasePath + pFileName;
        }

        //Si le fichier existe déjà, on ne l'ajoute pas
        int i = 0;
        while ( i < Files.Count && Files[i].FileName != sFileName ) {
            i++;
        }
        // A name already in the list is skipped silently, and the data loaded first is kept.
        if ( i < Files.Count && Files[i].FileName == sFileName ) {
            return;
        }

        //Chargement du fichier
        oFile = new File();
        oFile.FileName = sFileName;
        oInFile = new FileStream(sFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        oFile.Data = new byte[oInFile.Length];
        oInFile.Read(oFile.Data, 0, (int)oInFile.Length);
        oInFile.Close();
        Files.Add(oFile);
    }

    /// <summary>
    /// Exporte un fichier contenu dans l'archive GZ
    /// </summary>
    /// <param name="pFileName"></param>
    /// <param name="pDestination"></param>
    /// <remarks></remarks>
    public void ExportFile(string pFileName, string pDestination) {
        //Sauvegarde le fichier pFileName de l'arvhive dans le fichier pDestination
        int i = 0;
        string sFileName = null;

        //Définition de la structure du fichier
        if ( pFileName.StartsWith(BasePath) ) {
            sFileName = pFileName.Substring(BasePath.Length);
        } else {
            sFileName = pFileName;
        }

        i = 0;
        while ( i < Files.Count && Files[i].FileName != sFileName ) {
            i++;
        }
        if ( i < Files.Count && Files[i].FileName == sFileName ) {
            FileStream f = new FileStream(pDestination, FileMode.Create);
            f.Write(Files[i].Data, 0, Files[i].Data.Length);
            f.Close();
        } else {
            // ExportFile throws when the name is absent instead of writing an empty file.
            throw new Exception("Fichier " + pFileName + " introuvable dans l'archive SYMETIX_GZipMultiFiles");
        }
    }

    /// <summary>
    /// Exporte tous les fichiers contenus dans l'archive GZ
    /// </summary>
    /// <param name="pDestinationPath"></param>
    /// <remarks></remarks>
    public void ExportAllFiles(string pDestinationPath) {
        //Sauvegarde tous les fichiers des l'archive dans le répertoire pDestination
        FileStream fDis = null;
        
        if ( !Directory.Exists(pDestinationPath) ) {
            Directory.CreateDirectory(pDestinationPath);
        }

        foreach ( File f in Files ) {
            // Un nom de l'archive reste dans le répertoire de destination
            string sRelatif = Path.GetRelativePath(pDestinationPath, Path.Combine(pDestinationPath, f.FileName));
            // The entry name is resolved against the destination, and names that lead outside it
            // are rejected. For example, "..\x.txt" gives a relative path starting with "..", and
            // an absolute name makes Path.Combine return that name itself. Entries exported before
            // the rejected one stay on disk.
            if ( Path.IsPathRooted(sRelatif) || sRelatif == ".." || sRelatif.StartsWith(".." + Path.DirectorySeparatorChar) ) {
                throw new Exception("Fichier " + f.FileName + " hors du répertoire " + pDestinationPath + " dans l'archive SYMETIX_GZipMultiFiles");
            }
            // Only the destination root is created, so a name with a subfolder that does not exist
            // makes FileStream throw.
            fDis = new FileStream(Path.Combine(pDestinationPath, f.FileName), FileMode.Create);
            fDis.Write(f.Data, 0, f.Data.Length);
            fDis.Close();
        }
    }

    /// <summary>
    /// Sauvegarde la structure du GZ dans le fichier passé en paramètre
    /// </summary>
    /// <param name="pGzFileName"></param>
    /// <remarks></remarks>
    public void WriteToGz(string pGzFileName, string EncryptPassword = "") {
        //Sauvegarde l'archive dans le fichier gz
        MemoryStream oStream = new MemoryStream();
        byte[] abData = null;
        
        new BinaryFormatter().Serialize(oStream, Files);
        abData = oStream.GetBuffer();

        // On la compresse
        MemoryStream oMemStream = new MemoryStream();
        GZipStream oGZip = new GZipStream(oMemStream, CompressionMode.Compress);
        oGZip.Write(abData, 0, abData.Length);
        oGZip.Flush();
        oGZip.Close();

        // On la met dans un tableau
        abData = oMemStream.ToArray();

        // An empty or null password writes plain gzip, which ReadFromGz reads only when given no
        // password.
        if ( !string.IsNullOrEmpty(EncryptPassword) ) {

            string sKey = SYMETIX_ClassLib.Objets.MD5("<KEY_PREFIX>" + EncryptPassword + "<KEY_SUFFIX>", false);

            byte[] KeyArray = null;
            byte[] IVBytes = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            //Now we get the key
            KeyArray = new UTF8Encoding().GetBytes(sKey);

            // On chiffre
            ICryptoTransform cryptTransform = new TripleDESCryptoServiceProvider().CreateEncryptor(KeyArray, IVBytes);
            FileStream fsEncrypted = new FileStream(pGzFileName, FileMode.Create, FileAccess.Write, FileShare.Read);
            CryptoStream csEncrypt = new CryptoStream(fsEncrypted, cryptTransform, CryptoStreamMode.Write);
            // On écrit le tableau dans le fichier chiffré
            csEncrypt.Write(abData, 0, abData.Length);
            csEncrypt.FlushFinalBlock();
            // Fermeture des flux
            fsEncrypted.Close();
            csEncrypt.Close();
            oMemStream.Close();

        } else {

            FileStream oFile = new FileStream(pGzFileName, FileMode.Create);
            oFile.Write(abData, 0, abData.Length);
            oFile.Close();

        }

    }

    /// <summary>
    /// Charge la structure du GZ à partir du fichier passé en paramètre
    /// </summary>
    /// <param name="pGzFileName"></param>
    /// <remarks></remarks>
    public void ReadFromGz(string pGzFileName, string DecryptPassword = "") {
        //Charge l'archive à partir du fichier GZ
        using FileStream oFile = new FileStream(pGzFileName, FileMode.Open, FileAccess.Read, FileShare.Read); // fermé aussi si la lecture échoue
        MemoryStream oMemStream = new MemoryStream();
        byte[] abData = null;
        long nbBytesDecompressed = 0L;
        ClassRecord oListe;

        // On a déjà l'archive, on la décompresse
        if ( !string.IsNullOrEmpty(DecryptPassword) ) {

            string sKey = SYMETIX_ClassLib.Objets.MD5("<KEY_PREFIX>" + DecryptPassword + "<KEY_SUFFIX>", false);

            byte[] KeyArray = null;
            byte[] IVBytes = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            UTF8Encoding UTF8Encoder = new UTF8Encoding();

            // On lit le fichier chiffré
            abData = new byte[oFile.Length + 1];
            // On charge le fichier zippé dans un tableau
            oFile.Read(abData, 0, (int)oFile.Length);

            //Now we get the key
            KeyArray = UTF8Encoder.GetBytes(sKey);

            // On décrypte le fichier
            ICryptoTransform cryptTransform = new TripleDESCryptoServiceProvider().CreateDecryptor(KeyArray, IVBytes);

            // On charge le résultat déchiffré dans un MemoryStream
            MemoryStream msDecrypt = new MemoryStream();
            CryptoStream cs = new CryptoStream(msDecrypt, cryptTransform, CryptoStreamMode.Write);
            cs.Write(abData, 0, abData.Length - 1);
            cs.FlushFinalBlock();

            // On décompresse le fichier
            msDecrypt.Position = 0;
            GZipStream oGZip = new GZipStream(msDecrypt, CompressionMode.Decompress);
            // abData still holds the file length + 1 here, so the cap is about 20 times the
            // encrypted size.
            abData = new byte[Math.Min(abData.Length * 20L + 1, Array.MaxLength)];
            nbBytesDecompressed = SYMETIX_GZip.ReadAllBytesFromStream(oGZip, ref abData);

            // Fermeture des flux
            cs.Close();
            oGZip.Close();

        } else {
            GZipStream oGZip = new GZipStream(oFile, CompressionMode.Decompress);
            abData = new byte[Math.Min(oFile.Length * 20 + 1, Array.MaxLength)];
            nbBytesDecompressed = SYMETIX_GZip.ReadAllBytesFromStream(oGZip, ref abData);
            oGZip.Close();
        }

        // The using declaration also disposes oFile, and closing it twice is harmless.
        oFile.Close();

        oMemStream.Write(abData, 0, (int)nbBytesDecompressed);

        //On lit l'archive sans instancier d'autre type que ses fichiers
        oMemStream.Position = 0;
        // The archive is read as records by NrbfDecoder, so no type named in the stream is
        // instantiated; only FileName and Data of each entry are copied out. The record layout
        // must match the List<File> written by WriteToGz.
        oListe = NrbfDecoder.DecodeClassRecord(oMemStream);
        // A serialized List<T> keeps its elements in the "_items" array, whose length is the
        // list's capacity, so slots past "_size" are unused and the loop stops at "_size" rather
        // than at the array length.
        SerializationRecord[] oItems = (SerializationRecord[])oListe.GetArrayRecord("_items").GetArray(typeof(File[]));
        Files = new List<File>();
        for ( int i = 0; i < oListe.GetInt32("_size"); i++ ) {
            ClassRecord oFichier = (ClassRecord)oItems[i];
            Files.Add(new File { FileName = oFichier.GetString("FileName"), Data = ((SZArrayRecord<byte>)oFichier.GetArrayRecord("Data")).GetArray() });
        }
    }
}
