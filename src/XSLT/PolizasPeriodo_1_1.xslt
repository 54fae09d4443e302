<?xml version="1.0" encoding="UTF-8"?>
<!-- Cadena original: "||", los atributos del nodo raíz en el orden de la norma del SAT y los atributos de cada nodo, separados por "|". -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:ce="www.sat.gob.mx/esquemas/ContabilidadE/1_1/PolizasPeriodo">
  <xsl:output method="text" encoding="UTF-8"/>
  <xsl:template match="@*">|<xsl:value-of select="normalize-space(.)"/></xsl:template>
  <xsl:template match="/">|<xsl:apply-templates select="ce:Polizas"/>||</xsl:template>
  <xsl:template match="ce:Polizas"><xsl:apply-templates select="@Version"/><xsl:apply-templates select="@RFC"/><xsl:apply-templates select="@Mes"/><xsl:apply-templates select="@Anio"/><xsl:apply-templates select="@TipoSolicitud"/><xsl:apply-templates select="@NumOrden"/><xsl:apply-templates select="@NumTramite"/><xsl:apply-templates select="*"/></xsl:template>
  <xsl:template match="*"><xsl:apply-templates select="@*"/><xsl:apply-templates select="*"/></xsl:template>
</xsl:stylesheet>
