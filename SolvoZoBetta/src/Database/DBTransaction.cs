/*
 * Wraps a provider transaction returned by DBConnection.BeginTransaction; BuildCommand reads the
 * Transaction property to attach it to each command. Commit and Rollback rethrow any provider
 * failure as DBException, while Dispose swallows errors. The class does not implement IDisposable,
 * so Dispose must be called explicitly rather than through a using statement.
 */
using System;
using System.Data.Common;

namespace SolvoZo.Betta.Database;

public class DBTransaction
{
    private DbTransaction transaction;

    public DbTransaction Transaction => transaction;

    public DBTransaction(DbTransaction trans)
    {
        transaction = trans;
    }

    public void Commit()
    {
        try
        {
            transaction.Commit();
        }
        catch (VistaDB.Diagnostic.VistaDBException ex)
        {
            throw new DBException("cannot commit", ex);
        }
        catch (DbException ex)
        {
            throw new DBException("cannot commit", ex);
        }
        catch (Exception ex)
        {
            throw new DBException("cannot commit", ex);
        }
    }

    public void Rollback()
    {
        try
        {
            transaction.Rollback();
        }
        catch (VistaDB.Diagnostic.VistaDBException ex)
        {
            throw new DBException("cannot rollback", ex);
        }
        catch (DbException ex)
        {
            throw new DBException("cannot rollback", ex);
        }
        catch (Exception ex)
        {
            throw new DBException("cannot rollback", ex);
        }
    }

    public void Dispose()
    {
        try
        {
            transaction.Dispose();
        }
        catch (Exception)
        {
        }
    }
}
