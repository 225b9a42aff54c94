using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using VelteLio.Application.Services;
using VelteLio.Domain;

namespace VelteLio.Infrastructure.Repositories;
